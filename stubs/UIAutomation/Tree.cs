// Stand-in for Windows UI Automation's tree types, non-Windows builds only: the scopes, conditions,
// cache requests, control types and walkers that the program uses, over the desktop file's tree.
using System.Collections;
using System.Collections.Concurrent;
namespace System.Windows.Automation;

[Flags] public enum TreeScope{Element=1,Children=2}
public class Condition{public static readonly Condition TrueCondition=new();}
public sealed class AutomationProperty{}
public sealed class CacheRequest
{
    public TreeScope TreeScope{get;set;}
    // Elements are snapshots of the desktop file, so every property is cached already.
    public void Add(AutomationProperty property){}
}
public sealed class AutomationElementCollection(AutomationElement[] elements):IEnumerable
{
    public IEnumerator GetEnumerator()=>elements.GetEnumerator();
}
// Control types compare by reference, as on Windows; equal programmatic names give the same one.
public sealed class ControlType
{
    static readonly ConcurrentDictionary<string,ControlType> named=new();
    internal static ControlType Named(string name)=>named.GetOrAdd(name,_=>new());
    public static readonly ControlType Button=Named("Button"),DataGrid=Named("DataGrid"),Document=Named("Document"),Edit=Named("Edit"),Tab=Named("Tab"),TabItem=Named("TabItem"),Text=Named("Text");
}
// The desktop file holds one tree, so the control and raw views walk the same elements.
public sealed class TreeWalker
{
    public static readonly TreeWalker ControlViewWalker=new(),RawViewWalker=ControlViewWalker;
    public AutomationElement? GetFirstChild(AutomationElement element,CacheRequest? request=null)=>element.FirstChild();
    public AutomationElement? GetNextSibling(AutomationElement element,CacheRequest? request=null)=>element.NextSibling();
}
