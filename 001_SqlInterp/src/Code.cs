/*
 * Flattens a tree of parsed T-SQL statements into a linear instruction list with jump targets and
 * try/catch index ranges, and maps a position in one compiled list onto a list recompiled from
 * edited source. Compile walks the tree recursively and fills in each jump target once the end of
 * its construct is known. Map matches instructions by type and whitespace-normalised statement
 * text, counting repeats, and otherwise falls back to source line order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlInterp {
/// <summary>
/// Owner is the statement an instruction came from. Null marks synthetic instructions, such as
/// EnterTry and the unconditional jumps emitted for ELSE, loop ends and try exits, and Map steps
/// over these.
/// </summary>
public abstract class Ins {
    public abstract TSqlStatement? Owner { get; }
}
public sealed class StmtIns(TSqlStatement statement) : Ins {
    public TSqlStatement Statement { get; } = statement;
    public override TSqlStatement? Owner => Statement;
}
/// <summary>
/// Target is where execution goes when the predicate is false, which is the ELSE branch or the end.
/// SkipTarget is the index just past the whole IF or WHILE.
/// </summary>
public sealed class JumpIfFalse(BooleanExpression predicate, TSqlStatement? owner) : Ins {
    public BooleanExpression Predicate { get; } = predicate;
    public int Target { get; set; }
    public int SkipTarget { get; set; }
    public override TSqlStatement? Owner { get; } = owner;
}
public sealed class JumpIns(TSqlStatement? stopAt) : Ins {
    public int Target { get; set; }
    public override TSqlStatement? Owner { get; } = stopAt;
}
public sealed class EnterTry : Ins { public override TSqlStatement? Owner => null; }
public sealed class RetIns(ReturnStatement statement) : Ins {
    public ReturnStatement Statement { get; } = statement;
    public override TSqlStatement? Owner => Statement;
}
public sealed class RethrowIns(ThrowStatement statement) : Ins {
    public ThrowStatement Statement { get; } = statement;
    public override TSqlStatement? Owner => Statement;
}
/// <summary>
/// The ranges are half-open. TryEnd is the index of the jump over the catch block, so that jump
/// lies in neither range.
/// </summary>
public sealed class TryRegion {
    public int TryStart { get; set; }
    public int TryEnd { get; set; }
    public int CatchStart { get; set; }
    public int CatchEnd { get; set; }
    public bool InTry(int pc) => TryStart <= pc && pc < TryEnd;
    public bool InCatch(int pc) => CatchStart <= pc && pc < CatchEnd;
}
public sealed class Code {
    public List<Ins> Ins { get; } = new();
    public List<TryRegion> Regions { get; } = new();

    /// <summary>
    /// The loops stack holds each enclosing WHILE's start and its pending BREAK jumps. A BREAK or
    /// CONTINUE outside any WHILE makes Peek throw InvalidOperationException.
    /// </summary>
    public static Code Compile(IEnumerable<TSqlStatement> statements) {
        var c = new Code();
        var loops = new Stack<(int Start, List<JumpIns> Breaks)>();
        void Emit(TSqlStatement s) {
            switch (s) {
                case BeginEndBlockStatement block: foreach (var x in block.StatementList?.Statements ?? []) Emit(x); break;
                case IfStatement ifStmt: {
                        var j = new JumpIfFalse(ifStmt.Predicate, ifStmt); c.Ins.Add(j); Emit(ifStmt.ThenStatement);
                        // Example: IF p A ELSE B compiles to JumpIfFalse(0), A(1), Jump(2), B(3).
                        // The false target is 3, and both the jump and SkipTarget land on 4.
                        if (ifStmt.ElseStatement != null) { var jump = new JumpIns(null); c.Ins.Add(jump); j.Target = c.Ins.Count; Emit(ifStmt.ElseStatement); jump.Target = c.Ins.Count; }
                        else j.Target = c.Ins.Count;
                        j.SkipTarget = c.Ins.Count;
                        break;
                    }
                case WhileStatement loop: {
                        var start = c.Ins.Count; var j = new JumpIfFalse(loop.Predicate, loop); c.Ins.Add(j); loops.Push((start, []));
                        Emit(loop.Statement); c.Ins.Add(new JumpIns(null) { Target = start });
                        // The back-jump targets the JumpIfFalse at start, so the predicate is
                        // re-tested on each pass. BREAK jumps can only be patched here, once the
                        // end index exists.
                        var inner = loops.Pop(); j.SkipTarget = j.Target = c.Ins.Count;
                        foreach (var b in inner.Breaks) b.Target = c.Ins.Count;
                        break;
                    }
                case BreakStatement brk: { var j = new JumpIns(brk); c.Ins.Add(j); loops.Peek().Breaks.Add(j); break; }
                case ContinueStatement cont: c.Ins.Add(new JumpIns(cont) { Target = loops.Peek().Start }); break;
                case TryCatchStatement tryCatch: {
                        var r = new TryRegion(); c.Regions.Add(r);
                        c.Ins.Add(new EnterTry()); r.TryStart = c.Ins.Count;
                        foreach (var x in tryCatch.TryStatements?.Statements ?? []) Emit(x);
                        var j = new JumpIns(null); r.TryEnd = c.Ins.Count; c.Ins.Add(j); r.CatchStart = c.Ins.Count;
                        foreach (var x in tryCatch.CatchStatements?.Statements ?? []) Emit(x);
                        r.CatchEnd = j.Target = c.Ins.Count; break;
                    }
                case ReturnStatement rs: c.Ins.Add(new RetIns(rs)); break;
                // A THROW with no error number rethrows the caught error. A THROW with arguments
                // compiles as an ordinary statement.
                case ThrowStatement ts when ts.ErrorNumber == null: c.Ins.Add(new RethrowIns(ts)); break;
                case DeclareTableVariableStatement: break; // no-op
                case DeclareVariableStatement dv when dv.Declarations.All(x => x.Value == null): break; // no-op
                case GoToStatement or LabelStatement: throw new NotSupportedException("GOTO is not supported in this spike");
                default: c.Ins.Add(new StmtIns(s)); break;
            }
        }
        foreach (var s in statements) Emit(s);
        return c;
    }

    /// <summary>
    /// Skips ownerless instructions from pc, then returns the new instruction with the same
    /// signature and the same count of identical predecessors. For example, if pc holds the second
    /// of two identical SET statements, the second match is returned. With too few matches, it
    /// falls back to the old statement's line. It returns newCode.Ins.Count when nothing remains.
    /// </summary>
    public static int Map(Code oldCode, string oldSource, int pc, Code newCode, string newSource) {
        int oldStart = pc; while (oldStart < oldCode.Ins.Count && oldCode.Ins[oldStart].Owner == null) oldStart++;
        if (oldStart >= oldCode.Ins.Count) return newCode.Ins.Count;
        string key = Signature(oldSource, oldCode.Ins[oldStart]);
        int occurrence = oldCode.Ins.Take(oldStart).Count(x => x.Owner != null && Signature(oldSource, x) == key);
        var matches = newCode.Ins.Select((x, k) => (x, k)).Where(t => t.x.Owner != null && Signature(newSource, t.x) == key).ToList();
        if (occurrence < matches.Count) return matches[occurrence].k;
        return newCode.FirstFromLine(oldCode.Ins[oldStart].Owner!.StartLine);
    }
    public int FirstFromLine(int line) {
        for (int i = 0; i < Ins.Count; i++) if (Ins[i].Owner is { } t && t.StartLine >= line) return i;
        return Ins.Count;
    }
    /// <summary>
    /// The source must be the exact text the statements were parsed from, because the owner's
    /// offsets index into it. An IF or WHILE test's owner text includes its body, so editing the
    /// body changes the signature.
    /// </summary>
    internal static string Signature(string src, Ins x) => x.GetType().Name + "|" + Regex.Replace(src.Substring(x.Owner!.StartOffset, x.Owner!.FragmentLength), @"\s+", " ");
}
}
