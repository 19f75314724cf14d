CREATE TABLE Employees (EmployeeID INTEGER, LastName TEXT);
CREATE TABLE Orders (OrderID INTEGER, EmployeeID INTEGER, OrderDate TEXT);
CREATE TABLE [Order Details] (OrderID INTEGER, UnitPrice REAL, Quantity INTEGER);
INSERT INTO Employees VALUES (1, 'Davolio'), (2, 'Fuller'), (3, 'Leverling');
INSERT INTO Orders VALUES (10248, 1, '1996-07-04'), (10249, 1, '1996-07-05'), (10250, 2, '1996-07-08'),
    (10251, 3, '1997-01-10'), (10252, 1, '1997-02-11'), (10253, 2, '1997-03-12');
INSERT INTO [Order Details] VALUES (10248, 14, 12), (10248, 9.5, 10), (10249, 18.5, 4), (10250, 42, 10),
    (10251, 16.25, 8), (10252, 64, 5), (10253, 10, 20), (10253, 2.5, 4);
