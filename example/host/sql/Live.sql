CREATE TABLE [dbo].[Company] (
    [Company] nvarchar(8) NOT NULL,
    [Name] nvarchar(50) NULL,
    CONSTRAINT [PK_Company] PRIMARY KEY ([Company])
);
