using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Xml;

namespace QRBooking
{
    /// <summary>
    /// The Application.Properties of the app's earlier Xamarin.Forms version: a dictionary kept in
    /// PropertyStore.forms in the app's isolated storage, read once for each App.
    /// </summary>
    public class LegacyApplication
    {
        static LegacyApplication current;
        readonly App app = App.mp;

        public static LegacyApplication Current => current != null && current.app == App.mp ? current : current = new LegacyApplication();

        public IDictionary<string, object> Properties { get; } = Load();

        static Dictionary<string, object> Load()
        {
            using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists("PropertyStore.forms"))
                return new Dictionary<string, object>();
            using IsolatedStorageFileStream stream = store.OpenFile("PropertyStore.forms", FileMode.Open);
            using XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
            return (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(reader);
        }
    }
}
