// Runs the built program as its parent process does, on a stand-in desktop file, and reads its lines.
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so each test has its own temporary directory for
/// desktop files and process-name links, and its own list of processes to end.
/// </summary>
public sealed class ProgramTests:IDisposable
{
    readonly string dir=Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> started=new();
    string Desktop=>Path.Combine(dir,"desktop.json");
    /// <summary>
    /// A failed Kill is ignored, so every process is still disposed and the directory still
    /// deleted.
    /// </summary>
    public void Dispose(){foreach(var p in started){try{p.Kill(true);}catch{}p.Dispose();}Directory.Delete(dir,true);}

    /// <summary>
    /// Runs Program.dll from beside the test assembly through dotnet, with its output redirected.
    /// With a null desktop, UIA_DESKTOP stays as the test process inherited it.
    /// </summary>
    Process Start(string? desktop,params string[] args){var info=new ProcessStartInfo("dotnet"){RedirectStandardOutput=true};info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory,"Program.dll"));foreach(var arg in args)info.ArgumentList.Add(arg);if(desktop!=null)info.Environment["UIA_DESKTOP"]=desktop;var p=Process.Start(info)!;started.Add(p);return p;}
    // The program reads only windows of processes with these names; a symlink to sleep gives one.
    int Named(string name){var link=Path.Combine(dir,name);File.CreateSymbolicLink(link,Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d=>Path.Combine(d,"sleep")).First(File.Exists));var p=Process.Start(link,"60");started.Add(p);return p.Id;}
    // Written elsewhere and renamed, so a pass never reads half a file.
    void Write(string json){File.WriteAllText(Desktop+".new",json);File.Move(Desktop+".new",Desktop,true);}
    /// <summary>
    /// The deadline is fixed once, so seconds bounds the whole search and not each read.
    /// </summary>
    static JsonNode Until(Process p,Func<JsonNode,bool> match,int seconds=10){
        var end=DateTime.UtcNow.AddSeconds(seconds);
        // Lines that don't match are read and dropped, and a timeout or the end of output fails
        // the test.
        while(true){var read=p.StandardOutput.ReadLineAsync();if(!read.Wait(end-DateTime.UtcNow)||read.Result==null)Assert.Fail("no such line");var line=JsonNode.Parse(read.Result!)!;if(match(line))return line;}
    }
    /// <summary>
    /// Matches a status line of the given provider whose candidates array passes the check.
    /// </summary>
    static Func<JsonNode,bool> Status(string provider,Func<JsonNode[],bool> candidates)=>line=>(string?)line["provider"]==provider&&candidates(line["candidates"]!.AsArray().Select(c=>c!).ToArray());
    static bool Is(JsonNode candidate,string source,string signal)=>(string?)candidate["source"]==source&&(bool?)candidate["signals"]![signal]==true;
    /// <summary>
    /// A browser window for the given process, with window handle 200. It holds a selected tab item
    /// with a runtime id, and a document whose Value is a meeting address, with Leave call and
    /// People buttons.
    /// </summary>
    static string Chrome(int pid)=>$$"""
        {"ControlType":"Window","ProcessId":{{pid}},"NativeWindowHandle":200,"Children":[
          {"ControlType":"Tab","Children":[{"ControlType":"TabItem","RuntimeId":[42,1],"IsSelected":true}]},
          {"ControlType":"Document","Value":"https://meet.google.com/abc-defg-hij","Children":[{"ControlType":"Button","Name":"Leave call"},{"ControlType":"Button","Name":"People"}]}]}
        """;

    [Fact] public void SelfTestPassesAllRules(){
        var p=Start(null,"--self-test");
        // The output is read to its end before waiting for exit, so a full output pipe can't hold
        // the program back.
        Assert.Contains("Windows native rule tests: 94 passed",p.StandardOutput.ReadToEnd());
        p.WaitForExit();Assert.Equal(0,p.ExitCode);
    }

    [Fact] public void StartsWithHelloThenStatusFromEveryWatcher(){
        var p=Start(null);
        Assert.Equal("""{"type":"hello","protocol":1,"platform":"win32"}""",p.StandardOutput.ReadLine());
        var providers=new HashSet<string>();var sequence=0;
        // Every line after hello must be a status with a larger sequence than the one before. The
        // read stops once three different providers have been seen.
        Until(p,line=>{Assert.Equal("status",(string?)line["type"]);Assert.True((int)line["sequence"]!>sequence);sequence=(int)line["sequence"]!;providers.Add((string)line["provider"]!);return providers.Count==3;});
        Assert.Equal(new HashSet<string>{"zoom","teams","google-meet"},providers);
    }

    [Fact] public void DetectsZoomDesktopAndMeetInChromeJoined(){
        Write($$"""
            [{"ControlType":"Window","ClassName":"ConfMultiTabContentWndClass","ProcessId":{{Named("zoom")}},"NativeWindowHandle":100,"Children":[{"ControlType":"Pane","ClassName":"VideoRenderWndClass"}]},
             {{Chrome(Named("chrome"))}}]
            """);
        var p=Start(Desktop);
        Assert.Equal("hello",(string?)JsonNode.Parse(p.StandardOutput.ReadLine()!)!["type"]);
        // Both signals must be on one desktop candidate.
        Until(p,Status("zoom",c=>c.Any(a=>Is(a,"desktop","joinedEvidence")&&Is(a,"desktop","callSurface"))));
        Until(p,Status("google-meet",c=>c.Any(a=>Is(a,"chrome","joinedEvidence"))));
    }

    /// <summary>
    /// The sleeping process named chrome stays alive, so only the window's leaving the desktop file
    /// ends the call.
    /// </summary>
    [Fact] public void ReportsTheEndWhenTheCallsBrowserWindowClosesUntilARejoin(){
        var chrome=Chrome(Named("chrome"));Write($"[{chrome}]");
        var p=Start(Desktop);
        Until(p,Status("google-meet",c=>c.Any(a=>Is(a,"chrome","joinedEvidence"))));
        Write("[]");
        // The end is seen as a chrome offState candidate with no chrome joinedEvidence left.
        Until(p,Status("google-meet",c=>c.Any(a=>Is(a,"chrome","offState"))&&!c.Any(a=>Is(a,"chrome","joinedEvidence"))));
        // A rejoin cancels the 15-second hold at once.
        Write($"[{chrome}]");
        Until(p,Status("google-meet",c=>c.Any(a=>Is(a,"chrome","joinedEvidence"))));
        // The first status after the rejoin is seen must hold no chrome offState candidate.
        Assert.DoesNotContain(Until(p,Status("google-meet",_=>true))["candidates"]!.AsArray(),a=>Is(a!,"chrome","offState"));
    }

    /// <summary>
    /// The desktop file is missing, so every read of the desktop throws.
    /// </summary>
    [Fact] public void UnreadableDesktopGivesScanLimitedCandidatesAndKeepsRunning(){
        var p=Start(Path.Combine(dir,"missing.json"));
        // Each of the three sources chrome, desktop and edge gives exactly one candidate, and all
        // are marked scanLimited.
        Func<JsonNode,bool> limited=Status("teams",c=>c.Select(a=>(string?)a["source"]).Order().SequenceEqual(["chrome","desktop","edge"])&&c.All(a=>(bool)a["scanLimited"]!));
        // A second match shows the program still reports after a failed scan.
        Until(p,limited);Until(p,limited);
    }

    [Fact] public void MoreThanTwentyCandidatesAreCutBehindAScanLimitedMarker(){
        // Twenty-five copies of the same window, with the same process and handle.
        var chrome=Chrome(Named("chrome"));Write($"[{string.Join(",",Enumerable.Repeat(chrome,25))}]");
        var p=Start(Desktop);
        var candidates=Until(p,Status("google-meet",c=>c.Length==20))["candidates"]!.AsArray();
        // The first of the twenty kept entries is a scanLimited marker, and one of the scanLimited
        // entries comes from chrome.
        Assert.True((bool)candidates[0]!["scanLimited"]!);Assert.Contains(candidates,a=>(bool)a!["scanLimited"]!&&(string?)a["source"]=="chrome");
    }

    [Fact] public void HungWatcherEndsTheProcessWithCode2(){
        // A named pipe that nobody writes blocks the desktop read, as a hung UI Automation call does.
        var fifo=Path.Combine(dir,"hung");Process.Start("mkfifo",[fifo]).WaitForExit();
        // Opening the pipe to read blocks until something opens it to write.
        var p=Start(fifo);
        Assert.True(p.WaitForExit(15000));Assert.Equal(2,p.ExitCode);
    }
}
