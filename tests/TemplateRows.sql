INSERT INTO EasyEmail_EmailTemplates (ID, Label, Subject, HTMLMessage, PlainTextMessage, Active) VALUES
    (1, 'welcome', 'Welcome {{name}}', '<h1>Welcome {{name}}</h1>', 'Welcome {{name}}', 1),
    (2, 'receipt', 'Your receipt', '<p>Receipt "42" for O''Neil</p>', 'Receipt 42', 1);

CREATE TABLE CustomerTemplates (ID int, Label nvarchar(50), Subject nvarchar(255), HTMLMessage ntext, PlainTextMessage ntext);
INSERT INTO CustomerTemplates VALUES (1, 'reminder', 'Reminder', '<p>Reminder</p>', 'Reminder text');

CREATE TABLE Newsletters (Issue int, Title nvarchar(255), Html ntext, Txt ntext);
INSERT INTO Newsletters VALUES (3, 'Issue 3', '<div>' || replace(hex(zeroblob(3000)), '00', 'News ') || '</div>', 'Issue three');
