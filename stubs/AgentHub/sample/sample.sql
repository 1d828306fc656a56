CREATE TABLE Orders (ID INTEGER PRIMARY KEY, Customer TEXT NOT NULL, Region TEXT, Amount REAL, OrderDate DATETIME);
INSERT INTO Orders VALUES (1, 'Contoso', 'North', 120.5, '2026-01-05 10:00:00');
INSERT INTO Orders VALUES (2, 'Fabrikam', 'South', 80.25, '2026-02-11 09:30:00');
INSERT INTO Orders VALUES (3, 'Northwind', 'North', 42.0, '2026-03-20 16:45:00');
INSERT INTO Orders VALUES (4, 'Litware', NULL, 300.0, '2026-04-02 08:15:00');
CREATE VIEW NorthOrders AS SELECT ID, Customer, Amount FROM Orders WHERE Region = 'North';
