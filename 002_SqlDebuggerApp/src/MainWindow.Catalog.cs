/*
 * Data shapes for one database's metadata, nested in the main window: a catalog entry with status
 * flags, an error text and lists of objects, columns and parameters, plus two small immutable
 * records.
 */
using System;
using System.Collections.Generic;
using Wpf.Ui.Controls;

namespace SqlDebugger.App
{
    public partial class MainWindow : FluentWindow
    {
        sealed record DbParam(int ObjectId, string Name, string Type, bool Output);

        sealed class Catalog
        {
            public required string Name { get; init; }
            public bool IsSystem { get; init; }
            /// <summary>
            /// Online and Accessible default to true when not set at creation.
            /// </summary>
            public bool Online { get; init; } = true;
            public bool Accessible { get; init; } = true;
            public bool Loading { get; set; }
            public bool Loaded { get; set; }
            public string? Error { get; set; }
            public List<DbObject> Objects { get; } = [];
            public List<DbColumn> Columns { get; } = [];
            public List<DbParam> Params { get; } = [];
        }

        sealed record ConnectTo(string Database);
    }
}
