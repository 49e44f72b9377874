-- Stand-in for the ERP's own tables (the host program's schema, not this program's): the bill,
-- POS-bill and entry tables that Install.sql hooks its triggers onto. The SQL Server stand-in
-- runs this script on a new database file.
CREATE TABLE Bills (
    ID uniqueidentifier NOT NULL PRIMARY KEY DEFAULT (NEWID()),
    TypeCode int NOT NULL,
    Number nvarchar(50) NOT NULL,
    Phone nvarchar(50) NOT NULL,
    Amount decimal(18, 2) NOT NULL
)
GO
CREATE TABLE PosBills (
    ID uniqueidentifier NOT NULL PRIMARY KEY DEFAULT (NEWID()),
    TypeCode int NOT NULL,
    Number nvarchar(50) NOT NULL,
    Phone nvarchar(50) NOT NULL,
    Amount decimal(18, 2) NOT NULL
)
GO
CREATE TABLE Entries (
    ID uniqueidentifier NOT NULL PRIMARY KEY DEFAULT (NEWID()),
    TypeCode int NOT NULL,
    Number nvarchar(50) NOT NULL,
    Phone nvarchar(50) NOT NULL,
    Amount decimal(18, 2) NOT NULL
)
