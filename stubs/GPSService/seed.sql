-- Data of the GPS web service and registration service stand-in, loaded at each start.
create table TEMPLATE_1005 (DOC_ID integer primary key, CAREROOMSNAME text, CAREROOMSFORMERRESIDENT integer);
create table TEMPLATE_40030 (DOC_ID integer primary key, InternalAreasRefID integer, InternalAreasDescription text, InternalAreasSensor text);
create table TEMPLATE_1006 (DOC_ID integer primary key, CARERSOnlineID text, CARERSFORMERRESIDENT integer, CARERSLastSettingID text);
create table TEMPLATE_60197 (DOC_ID integer primary key, StaffClientXRefStaffId integer, StaffClientXRefClientId integer);
create table TEMPLATE_60156 (DOC_ID integer primary key, BuildTaskDescription text);
create table TEMPLATE_60155 (DOC_ID integer primary key, BuildWorkAreaDescription text);
create table Clockings (ID integer primary key autoincrement, StaffID integer, SiteID integer, Dirn text, ClockTime text, Notes text, Task integer, WorkArea integer, Unit text, QR text);
create table Customers (ID text primary key, Server text, Project text, TimeOut text, Method text, Name text, Colour text, Image text, PIN text, FrontBack text,
    InColour text, OutColour text, FrontImage text, FrontText text, TextColour text, Product text, ClockNotes text);

insert into TEMPLATE_1005 values (1, 'Riverside House', 0), (2, 'Hill Court', 0), (3, 'Station Yard', 0), (4, 'Old Depot', 1);
insert into TEMPLATE_40030 values (1, 1, 'Reception', 'QR-RIVERSIDE-01'), (2, 2, 'Main Gate', 'QR-HILL-01'), (3, 3, 'Yard', 'QR-STATION-01'), (4, 4, 'Store', 'QR-DEPOT-01');
-- 1001 works at every site, 1002 only at Riverside House and Station Yard, 1003 is bound to a device, 1004 has left.
insert into TEMPLATE_1006 values (1, '1001', 0, ''), (2, '1002', 0, ''), (3, '1003', 0, '638712345678901234'), (4, '1004', 1, '');
insert into TEMPLATE_60197 values (1, 2, 1), (2, 2, 3);
insert into TEMPLATE_60156 values (1, 'Groundworks'), (2, 'Bricklaying'), (3, 'Roofing');
insert into TEMPLATE_60155 values (1, 'Plot 1'), (2, 'Plot 2');
insert into Customers values
    ('TV100', '127.0.0.1:5080', '7', '120', 'Both', 'TaldeVel', '#336699', 'taldevel.png', '4321', '0', '#008000', '#800000', 'site.png', 'Welcome to site', '#FFFFFF', 'Build', '1'),
    ('JX200', '127.0.0.1:5080', '8', '60', 'QR Code', 'Jallenex', '#224422', '', '5555', '1', '', '', '', 'Drive safely', '', '', '0'),
    ('PL300', '127.0.0.1:5080', '9', '300', 'Geolocation', 'Plain Cleaning Ltd', '', '', '1111', '0', '', '', '', '', '', '', '1');
