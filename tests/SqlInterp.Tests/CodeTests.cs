/*
 * Checks what the interpreter computes without a server. Code.Compile turns parsed statements into
 * a flat list of instructions with jump targets. Code.Map carries a program counter from one
 * source text to an edited one. The Interpreter helpers read modules, breakpoint lines and ALTER
 * text from a script, and Sql.Literal and Sql.ToDecimal run under a culture with an unusual minus
 * sign. Compile parses with the ScriptDom parser and returns the source too, because Map and Step
 * need the text to compare and slice.
 */
using System.Data.SqlTypes;
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlInterp;
using Xunit;

namespace SqlInterp.Tests;

// What the interpreter computes without a server: compiled steps, their mapping across an edit,
// batch analysis and the literal forms of values.
public class CodeTests
{
    private static (Code, string) Compile(string sql)
    {
        var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(sql), out var errors);
        // A parse error here would make the test about bad input, so it fails early.
        Assert.Empty(errors);
        return (Code.Compile(script.Batches.SelectMany(b => b.Statements)), sql);
    }

    /// <summary>
    /// An instruction's Owner is the fragment it was compiled from, so its offsets slice out the
    /// exact text, line breaks included.
    /// </summary>
    private static string Step(Code c, string src, int pc) => src.Substring(c.Ins[pc].Owner.StartOffset, c.Ins[pc].Owner.FragmentLength);

    [Fact]
    public void MapKeepsAStatementsPlaceAcrossAnEdit()
    {
        var (oldCode, oldSrc) = Compile("SET @a = 1;\nSET @b = 2;\nPRINT @b;");
        var (newCode, newSrc) = Compile("SET @a = 1;\nPRINT 'new';\nSET   @b =\n 2;\nPRINT @b;");
        // Old step 1 is the SET of @b. It is found again even though a PRINT was inserted before
        // it and its spacing changed.
        int pc = Code.Map(oldCode, oldSrc, 1, newCode, newSrc);
        Assert.Equal("SET   @b =\n 2;", Step(newCode, newSrc, pc));
    }

    [Fact]
    public void MapSendsTheNthCopyOfARepeatedStatementToTheNthCopy()
    {
        var (oldCode, oldSrc) = Compile("PRINT 1;\nSET @i += 1;\nSET @i += 1;\nPRINT 2;");
        var (newCode, newSrc) = Compile("PRINT 0;\nSET @i += 1;\nPRINT 1;\nSET @i += 1;\nPRINT 2;");
        // Old step 2 is the second of two identical SETs. In the edited text the copies sit at
        // steps 1 and 3, so it goes to 3.
        Assert.Equal(3, Code.Map(oldCode, oldSrc, 2, newCode, newSrc));
        // A copy the edit removed resumes at the first statement from its old line on.
        var (cut, cutSrc) = Compile("PRINT 1;\nSET @i += 1;\nPRINT 2;");
        Assert.Equal("PRINT 2;", Step(cut, cutSrc, Code.Map(oldCode, oldSrc, 2, cut, cutSrc)));
    }

    [Fact]
    public void CompileJumpsOverElseAndOutOfLoops()
    {
        var (c, _) = Compile("WHILE @i < 3 BEGIN IF @i = 1 BREAK; ELSE SET @i += 1; END\nPRINT 'done';");
        // The loop test is step 0, and step 2 is the BREAK jump.
        var loop = Assert.IsType<JumpIfFalse>(c.Ins[0]);
        var brk = Assert.IsType<JumpIns>(c.Ins[2]);
        // The loop's exit and the BREAK both jump to the final PRINT, and the step just before it
        // jumps back to the loop test.
        Assert.Equal(c.Ins.Count - 1, loop.Target);
        Assert.Equal(c.Ins.Count - 1, brk.Target);
        Assert.Equal(0, ((JumpIns)c.Ins[c.Ins.Count - 2]).Target);
    }

    [Fact]
    public void ReferencedModulesListsProceduresAndQualifiedFunctionsOnce()
    {
        // EXEC dbo.Pay and EXEC [Pay] stay apart because one is schema-qualified and one is not.
        // The two Tax calls differ only in case and are listed once. LEN is not qualified and is
        // not a module, so it is left out.
        var names = Interpreter.ReferencedModules("EXEC dbo.Pay @x = 1; SELECT dbo.Tax(2), LEN('a'), DBO.TAX(3); EXEC [Pay];");
        Assert.Equal(["[dbo].[Pay]", "[dbo].[Tax]", "[Pay]"], names);
        // A script that does not parse gives an empty list instead of an exception.
        Assert.Empty(Interpreter.ReferencedModules("SELECT FROM WHERE"));
    }

    [Fact]
    public void BatchStatementLineFindsTheStatementABreakpointHits()
    {
        const string batch = "DECLARE @i int = 0;\n\nWHILE @i < 2\nBEGIN\n  SET @i += 1;\nEND";
        // Lines are 1-based. A blank line or a BEGIN moves to the next statement below it, and an
        // END with nothing after it gives null.
        Assert.Equal(1, Interpreter.BatchStatementLine(batch, 1));
        Assert.Equal(3, Interpreter.BatchStatementLine(batch, 2));
        Assert.Equal(5, Interpreter.BatchStatementLine(batch, 4));
        Assert.Null(Interpreter.BatchStatementLine(batch, 6));
        Assert.Null(Interpreter.BatchStatementLine("SELECT FROM", 1));
    }

    [Fact]
    public void AlterScriptTurnsOnlyCreateIntoAlter()
    {
        // The comment before CREATE is kept, and only the keyword changes.
        Assert.Equal("/* x */ ALTER PROCEDURE p AS SELECT 1", Interpreter.AlterScript("/* x */ CREATE PROCEDURE p AS SELECT 1"));
        const string same = "CREATE OR ALTER FUNCTION f() RETURNS int AS BEGIN RETURN 1 END";
        Assert.Equal(same, Interpreter.AlterScript(same));
    }

    public static TheoryData<object, string, string> Literals => new()
    {
        { new SqlInt32(-5), "int", "-5" },
        { new SqlInt64(-5000000000), "bigint", "CAST(-5000000000 AS bigint)" },
        { SqlDecimal.Parse("-99999999999999999999999999999999999999"), "numeric", "-99999999999999999999999999999999999999" },
        { new SqlMoney(-1.25m), "money", "CAST(-1.2500 AS money)" },
        { new SqlDouble(-0.5), "float", "CAST(-5.0000000000000000E-001 AS float)" },
        { new SqlString("it's"), "nvarchar", "N'it''s'" },
        { SqlBoolean.True, "bit", "CAST(1 AS bit)" },
        { new DateTime(2024, 2, 29), "date", "CONVERT(date, '2024-02-29', 23)" },
    };

    // A culture with U+2212 as its minus sign must not leak into the T-SQL text or the plain form.
    [Theory, MemberData(nameof(Literals))]
    public void LiteralAndFormatIgnoreTheCurrentCulture(object value, string type, string literal)
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            Assert.Equal(literal, Sql.Literal(value, type));
            // For the integer and money types, ToDecimal must also keep the negative sign under
            // this culture.
            if (value is SqlInt32 or SqlInt64 or SqlMoney) Assert.Equal(-1, Math.Sign(Sql.ToDecimal(value)));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
