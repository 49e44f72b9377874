IF OBJECT_ID('MAPostOutBox', 'U') IS NULL
CREATE TABLE MAPostOutBox (
    Seq int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID uniqueidentifier NOT NULL UNIQUE DEFAULT (NEWID()),
    Object_ID uniqueidentifier NOT NULL,
    ObjectType int NOT NULL,
    IsSent bit NOT NULL DEFAULT (0),
    Skipped bit NOT NULL DEFAULT (0),
    TryNo int NOT NULL DEFAULT (0),
    Remarks nvarchar(500) NULL
)
GO
CREATE OR ALTER PROCEDURE spMAPostGetByID @pID uniqueidentifier
AS
SELECT d.Phone AS PhoneNumber, d.MessageText
FROM MAPostOutBox o
JOIN (
    SELECT 1 AS ObjectType, ID, Phone, CONCAT(N'Bill ', Number, N', amount ', Amount) AS MessageText FROM Bills
    UNION ALL
    SELECT 2, ID, Phone, CONCAT(N'POS bill ', Number, N', amount ', Amount) FROM PosBills
    UNION ALL
    SELECT 3, ID, Phone, CONCAT(N'Entry ', Number, N', amount ', Amount) FROM Entries
) d ON d.ObjectType = o.ObjectType AND d.ID = o.Object_ID
WHERE o.ID = @pID
GO
CREATE OR ALTER TRIGGER trMAPostBills ON Bills AFTER INSERT
AS
INSERT INTO MAPostOutBox (Object_ID, ObjectType) SELECT ID, 1 FROM inserted WHERE TypeCode IN (Cond1)
GO
CREATE OR ALTER TRIGGER trMAPostPosBills ON PosBills AFTER INSERT
AS
INSERT INTO MAPostOutBox (Object_ID, ObjectType) SELECT ID, 2 FROM inserted WHERE TypeCode IN (Cond2)
GO
CREATE OR ALTER TRIGGER trMAPostEntries ON Entries AFTER INSERT
AS
INSERT INTO MAPostOutBox (Object_ID, ObjectType) SELECT ID, 3 FROM inserted WHERE TypeCode IN (Cond3)
