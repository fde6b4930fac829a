/*
 * Plain holder for one site entry: an ID defaulting to "0", plus two strings.
 */
namespace QRBooking.Views
{
    public class FilteredSite
    {
        public string ID = "0";
        public string OnlineID = "";
        public string site = "";
    }
}
