INSERT INTO EasyEmail_EmailTemplates (ID, Label, Subject, HTMLMessage, PlainTextMessage, Active) VALUES
    (1, 'order-shipped', 'Your order has shipped', '<p>Your order {{order}} is on its way.</p>', 'Your order {{order}} is on its way.', 1);
