-- dbo.DeviceService: one row for each inventory that Form1.WriteToData stores.
-- Time gets a DateTime for the current row and, for a replayed one, the string that the server converts;
-- stubs/setup.sh gives PostgreSQL a datetime.
CREATE TABLE dbo.DeviceService (
    Time datetime,
    Name varchar(255),
    UserName varchar(255),
    IsAdmin varchar(10),
    ComputerName varchar(255),
    Model varchar(255),
    CPU varchar(255),
    GPU varchar(255),
    Board varchar(255),
    RAM varchar(20),
    SeriRAM varchar(255),
    DiskComputer varchar(1000),
    MAC varchar(50),
    AppList text,
    DiskInfor text
);
