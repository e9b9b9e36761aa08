// Stand-in for Windows UI Automation (System.Windows.Automation), non-Windows builds only. The desktop
// is the JSON file named by UIA_DESKTOP (unset: an empty desktop): an array of top-level windows whose
// elements carry UI Automation's own property names. It is read afresh at each RootElement.FindAll
// and each IsWindow, so a rewritten file is a desktop that changed; a file that can't be read or
// parsed throws, as a failed UI Automation call does.
using System.Runtime.InteropServices;
using System.Text.Json;
namespace System.Windows.Automation;

public sealed class AutomationElement
{
    public static readonly AutomationProperty NameProperty=new(),ControlTypeProperty=new(),ClassNameProperty=new(),AutomationIdProperty=new();
    // The root is the desktop itself; it has no node of its own in the file.
    public static AutomationElement RootElement{get;}=new([],-1);
    // The user32 stand-in has no desktop of its own; it asks this one whether a window exists.
    static unsafe AutomationElement()=>RegisterIsWindow(&IsWindow);
    [DllImport("user32.dll")] static extern unsafe void RegisterIsWindow(delegate* unmanaged<nint,int> callback);
    // An unreadable desktop holds no window; an exception can't cross back into native code.
    [UnmanagedCallersOnly] static int IsWindow(nint handle){try{return Desktop().Any(w=>Int(w,"NativeWindowHandle")==handle)?1:0;}catch{return 0;}}
    static JsonElement[] Desktop(){var path=Environment.GetEnvironmentVariable("UIA_DESKTOP");return string.IsNullOrEmpty(path)?[]:JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray().ToArray();}
    static string Text(JsonElement node,string key)=>node.TryGetProperty(key,out var value)?value.GetString()??"":"";
    static int Int(JsonElement node,string key)=>node.TryGetProperty(key,out var value)?value.GetInt32():0;

    // An element is its node and the nodes beside it, so the walkers can step to the next sibling.
    readonly JsonElement[] siblings;readonly int index;
    AutomationElement(JsonElement[] siblings,int index){this.siblings=siblings;this.index=index;}
    JsonElement Node=>siblings[index];
    // The program asks only the root, and only for its windows.
    public AutomationElementCollection FindAll(TreeScope scope,Condition condition){var windows=Desktop();return new(windows.Select((_,i)=>new AutomationElement(windows,i)).ToArray());}
    internal AutomationElement? FirstChild()=>Node.TryGetProperty("Children",out var children)&&children.GetArrayLength()>0?new(children.EnumerateArray().ToArray(),0):null;
    internal AutomationElement? NextSibling()=>index+1<siblings.Length?new(siblings,index+1):null;
    public AutomationElementInformation Current=>new(Node);
    // An element is a snapshot of the file, so its cache is always up to date and holds every property.
    public AutomationElementInformation Cached=>Current;
    public AutomationElement GetUpdatedCache(CacheRequest request)=>this;
    public int[] GetRuntimeId()=>Node.TryGetProperty("RuntimeId",out var id)?id.EnumerateArray().Select(part=>part.GetInt32()).ToArray():[];
    // A pattern is supported when the element carries its key.
    public bool TryGetCurrentPattern(AutomationPattern pattern,out object patternObject){patternObject=Node.TryGetProperty(pattern.key,out var value)?pattern.create(value):null!;return patternObject!=null;}

    public readonly struct AutomationElementInformation
    {
        readonly JsonElement node;
        internal AutomationElementInformation(JsonElement node)=>this.node=node;
        public string Name=>Text(node,"Name");
        public string ClassName=>Text(node,"ClassName");
        public string AutomationId=>Text(node,"AutomationId");
        public int ProcessId=>Int(node,"ProcessId");
        public int NativeWindowHandle=>Int(node,"NativeWindowHandle");
        public bool IsOffscreen=>node.TryGetProperty("IsOffscreen",out var value)&&value.GetBoolean();
        public ControlType ControlType=>ControlType.Named(Text(node,"ControlType"));
    }
}
