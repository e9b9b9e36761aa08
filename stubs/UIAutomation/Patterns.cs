// Stand-in for Windows UI Automation's control patterns, non-Windows builds only: an element supports
// a pattern when its node in the desktop file carries the pattern's key, whose value is the pattern's
// state.
using System.Text.Json;
namespace System.Windows.Automation;

public sealed class AutomationPattern
{
    internal readonly string key;internal readonly Func<JsonElement,object> create;
    internal AutomationPattern(string key,Func<JsonElement,object> create){this.key=key;this.create=create;}
}
public enum ExpandCollapseState{Collapsed,Expanded,PartiallyExpanded,LeafNode}
public sealed class ValuePattern
{
    public static readonly AutomationPattern Pattern=new("Value",value=>new ValuePattern{Current=new(value.GetString()??"")});
    public ValuePatternInformation Current{get;private init;}
    public readonly record struct ValuePatternInformation(string Value);
}
public sealed class SelectionItemPattern
{
    public static readonly AutomationPattern Pattern=new("IsSelected",value=>new SelectionItemPattern{Current=new(value.GetBoolean())});
    public SelectionItemPatternInformation Current{get;private init;}
    public readonly record struct SelectionItemPatternInformation(bool IsSelected);
}
public sealed class ExpandCollapsePattern
{
    public static readonly AutomationPattern Pattern=new("ExpandCollapseState",value=>new ExpandCollapsePattern{Current=new(Enum.Parse<ExpandCollapseState>(value.GetString()??""))});
    public ExpandCollapsePatternInformation Current{get;private init;}
    public readonly record struct ExpandCollapsePatternInformation(ExpandCollapseState ExpandCollapseState);
}
public sealed class ScrollPattern
{
    /// <summary>
    /// UI Automation's ScrollPattern information also has vertical scrollability, scroll percents
    /// and view sizes; this stub reads and offers only HorizontallyScrollable.
    /// </summary>
    public static readonly AutomationPattern Pattern=new("HorizontallyScrollable",value=>new ScrollPattern{Current=new(value.GetBoolean())});
    public ScrollPatternInformation Current{get;private init;}
    public readonly record struct ScrollPatternInformation(bool HorizontallyScrollable);
}
public sealed class VirtualizedItemPattern
{
    /// <summary>
    /// Unlike UI Automation's VirtualizedItemPattern, this object has no Realize method; the key's
    /// presence only marks the element as virtualized.
    /// </summary>
    public static readonly AutomationPattern Pattern=new("Virtualized",_=>new VirtualizedItemPattern());
}
