-- Setup for demo.sql (the example's --setup): a table, a scalar function and a procedure with an
-- OUTPUT parameter that calls it, all in one transaction. GO separates the batches.
BEGIN TRANSACTION;
DROP TABLE IF EXISTS dbo.Orders;
CREATE TABLE dbo.Orders (Id int IDENTITY(1, 1) PRIMARY KEY, Customer nvarchar(50) NOT NULL, Amount money NOT NULL);
INSERT dbo.Orders (Customer, Amount) VALUES (N'Ada', 120.00), (N'Grace', 80.50), (N'Ada', 42.25);
GO
CREATE OR ALTER FUNCTION dbo.Tax(@amount money) RETURNS money
AS
BEGIN
    DECLARE @rate decimal(4, 2) = 0.20;
    IF @amount > 100
        SET @rate = 0.25;
    RETURN @amount * @rate;
END
GO
CREATE OR ALTER PROCEDURE dbo.OrderTotal @id int, @total money OUTPUT
AS
BEGIN
    DECLARE @amount money;
    SELECT @amount = Amount FROM dbo.Orders WHERE Id = @id;
    SET @total = @amount + dbo.Tax(@amount);
    RETURN 0;
END
GO
COMMIT;
