using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlInterp;

/// <summary>What a batch references: variables/parameters, system variables,
/// called functions, referenced objects, cursors, and whether it touches columns at all.</summary>
public sealed class RefVisitor : TSqlFragmentVisitor
{
    public List<VariableReference> Vars { get; } = new();
    public List<GlobalVariableExpression> Globals { get; } = new();
    public List<FunctionCall> Calls { get; } = new();
    public List<SchemaObjectName> Objects { get; } = new();
    public List<CursorId> Cursors { get; } = new();
    public bool Columns { get; private set; }
    /// <summary>
    /// Each occurrence is added, so a variable used twice appears twice in Vars.
    /// </summary>
    public override void Visit(VariableReference node) => Vars.Add(node);
    public override void Visit(GlobalVariableExpression node) => Globals.Add(node);
    public override void Visit(FunctionCall node) => Calls.Add(node);
    public override void Visit(SchemaObjectName node) => Objects.Add(node);
    public override void Visit(CursorId node) => Cursors.Add(node);
    /// <summary>
    /// Only a flag: any single column reference sets it and nothing ever clears it, so one visitor
    /// instance should not be reused across batches.
    /// </summary>
    public override void Visit(ColumnReferenceExpression node) => Columns = true;
}

/// <summary>Every DECLARE in the script — scalars with a declared type (procedure parameters
/// excluded) and table variables.</summary>
public sealed class DeclVisitor : TSqlFragmentVisitor
{
    public List<DeclareVariableElement> Scalars { get; } = new();
    public List<DeclareTableVariableBody> Tables { get; } = new();
    public override void Visit(DeclareVariableElement node)
    {
        // Procedure parameters also derive from DeclareVariableElement, so they are filtered out
        // here; a null DataType leaves nothing to declare, so such elements are skipped too.
        if (node is not ProcedureParameter && node.DataType != null) Scalars.Add(node);
    }
    public override void Visit(DeclareTableVariableBody node) => Tables.Add(node);
}
