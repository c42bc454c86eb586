-- A small orderserver database for the SQL Server stand-in.
CREATE TABLE [UsedIDs] (
    [SourceID] [int] IDENTITY(1,1) NOT NULL,
    [Auxiliary] [int] NULL
)
INSERT INTO UsedIDs (Auxiliary) VALUES (1), (1), (1)

CREATE TABLE [OrgSource] (
    [SourceID] [varchar](32) NOT NULL,
    [IntOid] [int] NOT NULL,
    [SourceName] [varchar](255) NULL,
    [FactoryClass] [varchar](32) NULL,
    CONSTRAINT ConstrOrgSources PRIMARY KEY (SourceID)
)
INSERT INTO OrgSource (SourceID, IntOid, SourceName, FactoryClass) VALUES
    ('WEB', 30, 'Web shop', 'WebFactory'),
    ('POS', 10, 'Point of sale', 'PosFactory'),
    ('EDI', 20, 'EDI import', NULL)

CREATE TABLE [Customer] (
    [CustomerID] [int] NOT NULL,
    [Name] [nvarchar](50) NULL,
    [City] [varchar](40) NULL,
    CONSTRAINT PK_Customer PRIMARY KEY (CustomerID)
)
INSERT INTO Customer (CustomerID, Name, City) VALUES
    (1, N'Åsa Berg', 'Malmö'),
    (2, N'Jörg Haas', 'Köln'),
    (3, N'Ann Lee', NULL)
