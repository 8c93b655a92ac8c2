CREATE TABLE [dbo].[VERSION] (
    [Id] INTEGER IDENTITY(1,1) PRIMARY KEY,
    [Major] INT NOT NULL,
    [Minor] INT NOT NULL,
    [Update] INT NOT NULL,
    [DbVersion] INT NOT NULL,
    [IsLatest] BIT NOT NULL
)
GO
