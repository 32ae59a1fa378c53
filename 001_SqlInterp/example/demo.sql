-- The example's batch; breakpoints are line numbers of this file. Run setup.sql first (--setup).
DECLARE @i int = 0, @sum int = 0, @total money;
DECLARE @log TABLE (Id int IDENTITY(1, 1), Step int, Note nvarchar(40));
WHILE @i < 3
BEGIN
    SET @i = @i + 1;
    SET @sum = @sum + @i * 10;
    INSERT @log (Step, Note) VALUES (@i, N'added ' + CAST(@i * 10 AS nvarchar(10)));
END
IF @sum > 50
    PRINT N'sum is ' + CAST(@sum AS nvarchar(10));
ELSE
    PRINT N'sum is small';
BEGIN TRY
    SET @i = @sum / 0;
END TRY
BEGIN CATCH
    PRINT N'caught error ' + CAST(ERROR_NUMBER() AS nvarchar(10)) + N': ' + ERROR_MESSAGE();
END CATCH
EXEC dbo.OrderTotal @id = 1, @total = @total OUTPUT;
SELECT Step, Note FROM @log;
SELECT @i AS i, @sum AS [sum], @total AS total;
