using System;
using System.Linq;

namespace TubeContracts.Enums.QLink;

/// <summary>
/// Undefined is the zero default.
/// </summary>
public enum ProductionStateID
{
    Undefined = 0, // "Production Terminal Event Code (undefined) from currently setup production terminals"
    Unknown = Undefined,
    MakeReady = 1,
    InProduction = 2,
    TubeScanInProduction = InProduction,
    Production = InProduction,
    NoWorkflow = 3
}

/// <summary>
/// Selects which roll info fields to use; Any = 7 selects all three.
/// </summary>
[Flags]
public enum QLinkRollInfoSelectionFlags
{
    None = 0x0,
    RollID = 0x1,
    OrderID = 0x2,
    ArticleID = 0x4,
    Any = RollID | OrderID | ArticleID,
    // Renaming a roll while production goes on takes its roll ID; where the order may change,
    // the order screen takes order and article as well.
    ContinueProduction = RollID,
    QLinkOrderScreen = OrderID | ArticleID,

    // Other names callers use.
    NONE = None,
    ROLL = RollID,
    ORDER = OrderID,
    ARTICLE = ArticleID
}
