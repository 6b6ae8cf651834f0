CREATE TABLE EasyEmail_EmailTemplates (
    ID int NOT NULL PRIMARY KEY,
    Label nvarchar(255) NOT NULL,
    Subject nvarchar(255) NOT NULL,
    HTMLMessage ntext NULL,
    PlainTextMessage ntext NULL,
    Active bit NOT NULL DEFAULT 1
);
