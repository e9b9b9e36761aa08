/*
 * Self-checks CallRules and BrowserCallHistory by asserting expected outcomes for
 * provider-specific join, mute, timer, URL, home-page and end-screen rules. It then drives one
 * BrowserCallHistory through a scripted series of tab observations, where each step depends on the
 * state left by earlier ones. The first failed assertion throws its message and stops the run. On
 * success it prints how many checks ran.
 */
using System;
using System.Collections.Generic;

internal static class RuleTests {
    public static void Run() {
        int count=0;
        // The counter increments before the value is tested, so the printed total equals the
        // number of Check calls; a false value throws an Exception carrying the message and ends
        // Run.
        void Check(bool value,string message){count++;if(!value)throw new Exception(message);} 
        Check(CallRules.ZoomNativeJoined("ConfMultiTabContentWndClass",true),
            "native Zoom call with rendering surface, no toolbar or timer required");
        Check(!CallRules.ZoomNativeJoined("ConfMultiTabContentWndClass",false),
            "conference shell without call surface");
        // Class names must match exactly: an empty name, another Zoom frame, the rendering class
        // and a suffixed conference class are all rejected even with the surface flag set.
        foreach(var cls in new[]{"ZPPTMainFrmWndClassEx","VideoRenderWndClass","","ConfMultiTabContentWndClassOther"})
            Check(!CallRules.ZoomNativeJoined(cls,true),"non-conference window cannot join");
        Check(CallRules.ZoomVideo("VideoRenderWndClass"),"native Zoom rendering surface");
        Check(!CallRules.ZoomVideo("VideoRenderWndClassOther"),"exact rendering class required");
        Check(CallRules.ZoomWebJoined(true,true,true),
            "Zoom web joined without microphone, camera or timer");
        Check(!CallRules.ZoomWebJoined(false,true,true),"Zoom web requires scoped URL");
        Check(!CallRules.ZoomWebJoined(true,false,true),"Zoom web prejoin info cannot join");
        Check(!CallRules.ZoomWebJoined(true,true,false),"unrelated End button cannot join");
        Check(CallRules.ZoomMeetingInfo("meeting-info-indication"),"Zoom call information marker");
        Check(!CallRules.ZoomMeetingInfo("meeting-info-indication-other"),"exact Zoom call marker");
        foreach(var provider in new[]{"teams","google-meet"}){
            Check(CallRules.Joined(provider,true,true,true),provider+" joined without mic or timer");
            Check(!CallRules.Joined(provider,false,true,true),"unscoped controls");
            Check(!CallRules.Joined(provider,true,false,true),"prejoin without exit action");
            Check(!CallRules.Joined(provider,true,true,false),"exit action alone is insufficient");
            // Looping bits from 0 to 7 enumerates every combination of the three flags; for
            // example bits=5 gives a=true, b=false, c=true and must yield false, since only bits=7
            // sets all three.
            for(int bits=0;bits<8;bits++){
                bool a=(bits&1)!=0,b=(bits&2)!=0,c=(bits&4)!=0;
                Check(CallRules.Joined(provider,a,b,c)==(a&&b&&c),"all scoped-control combinations");
            }
        }
        Check(!CallRules.Joined("unknown",true,true,true),"unsupported provider");
        // Accepted labels include forms with a keyboard shortcut in parentheses; the next loop
        // rejects settings and whole-room actions that also contain "mute" or "microphone".
        foreach(var value in new[]{"mute","unmute","mute mic","unmute mic","mute (alt+a)",
            "turn on microphone (ctrl+d)"})Check(CallRules.Mute(value),"mic: "+value);
        foreach(var value in new[]{"microphone settings","mute all","unmute everyone"})
            Check(!CallRules.Mute(value),"unrelated: "+value);
        // Colon-separated elapsed times are accepted, including hh:mm:ss and a time embedded in
        // text; a clock time with am, a bare number and an empty string are rejected.
        foreach(var value in new[]{"00:10","01:02:03","elapsed time 12:42"})
            Check(CallRules.Timer(value),"timer");
        foreach(var value in new[]{"10:30 am","schedule at 10:30","10",""})
            Check(!CallRules.Timer(value),"not a timer");
        Check(CallRules.IsMeetingUrl("google-meet","https://meet.google.com/abc-defg-hij"),
            "Meet url");
        Check(CallRules.IsMeetingUrl("teams","https://teams.live.com/v2/"),"Teams url");
        Check(CallRules.IsMeetingUrl("zoom","https://app.zoom.us/wc/123456/join"),"Zoom web");
        // Each case is rejected for one reason: plain http, a host with an extra suffix, a path
        // that is not a meeting code, and a foreign host carrying a valid-looking code.
        foreach(var value in new[]{"http://meet.google.com/abc-defg-hij",
            "https://meet.google.com.evil.test/abc-defg-hij",
            "https://meet.google.com/home","https://example.com/abc-defg-hij"})
            Check(!CallRules.IsMeetingUrl("google-meet",value),"reject url "+value);
        Check(!CallRules.IsMeetingUrl("zoom","https://fakezoom.us/wc/123/join"),"zoom lookalike");
        Check(!CallRules.IsMeetingUrl("teams","https://teams.microsoft.com.evil.test/"),
            "teams lookalike");
        Check(!CallRules.Ended("meeting ended yesterday"),"not explicit end screen");
        Check(CallRules.Ended("you left the meeting"),"explicit end");
        // Label is expected to trim the ends, collapse inner whitespace runs to one space and
        // lowercase the text.
        Check(CallRules.Label("  Mute   Mic ")=="mute mic","normalize");
        // A Teams home needs both the exact home URL and the readable flag; a query string or a
        // suffixed host is rejected.
        Check(CallRules.BrowserHome("teams","https://teams.live.com/v2/",true),
            "Teams readable home");
        Check(!CallRules.BrowserHome("teams","https://teams.live.com/v2/",false),
            "home URL alone cannot end");
        Check(!CallRules.BrowserHome("teams","https://teams.live.com/v2/?meeting=123",true),
            "call query cannot end");
        Check(!CallRules.BrowserHome("teams","https://teams.live.com.evil.test/v2/",true),
            "home lookalike");
        Check(CallRules.BrowserHome("google-meet","https://meet.google.com/",true),"Meet home");
        Check(!CallRules.BrowserHome("google-meet","https://meet.google.com/abc-defg-hij",true),
            "Meet in-call URL");
        Check(CallRules.PostCallSurvey("teams",true,true),"Teams quality survey is a post-call surface");
        Check(!CallRules.PostCallSurvey("teams",true,false),"question alone cannot end");
        Check(!CallRules.PostCallSurvey("google-meet",true,true),"survey rule is provider scoped");
        // One history instance is reused below, so the call order matters. Judging by the
        // messages, the four flags mean readable tab strip, joined, home page and explicit end
        // screen. Observe returns true when the source is judged ended, and Unresolved reports a
        // call still being tracked.
        var history=new BrowserCallHistory();
        Check(!history.Observe("call",Tabs("call","other"),true,false,true,false),
            "idle home never establishes end");
        Check(!history.Observe("call",Tabs("call","other"),true,true,false,false),"joined starts history");
        Check(!history.Observe("other",Tabs("call","other"),true,false,true,false)&&history.Unresolved,
            "switching to unrelated home retains call");
        Check(!history.Observe("other",Tabs("other"),false,false,false,false)&&history.Unresolved,
            "incomplete strip cannot prove closure");
        Check(!history.Observe(null,Tabs(Array.Empty<string>()),false,false,true,false)&&history.Unresolved,
            "hidden/unreadable browser cannot end");
        // A home read must be confirmed by a second consecutive read in the same tab: the switch
        // at 82 resets it, 84 starts over, and only 86 ends the call.
        Check(!history.Observe("call",Tabs("call","other"),true,false,true,false),"first same-tab home read waits");
        Check(!history.Observe("other",Tabs("call","other"),true,false,true,false),
            "switch interrupts home confirmation");
        Check(!history.Observe("call",Tabs("call","other"),true,false,true,false),
            "home confirmation restarts");
        Check(history.Observe("call",Tabs("call","other"),true,false,true,false)&&!history.Unresolved,
            "second complete same-tab home ends");
        Check(!history.Observe("call",Tabs("call","other"),true,true,false,false),"rejoin restores history");
        Check(history.Observe("other",Tabs("other"),true,false,false,false),
            "closed call tab with browser open ends");
        // With two joined tabs, closing one keeps the call unresolved; only closing the last ends
        // it.
        history.Observe("a",Tabs("a","b","other"),true,true,false,false);
        history.Observe("b",Tabs("a","b","other"),true,true,false,false);
        Check(!history.Observe("other",Tabs("b","other"),true,false,false,false)&&history.Unresolved,
            "closing one of two call tabs cannot end source");
        Check(history.Observe("other",Tabs("other"),true,false,false,false),
            "closing final call tab ends source");
        // An explicit end screen ends only the tab showing it, so b still counts as joined until
        // its own end screen at 101.
        history.Observe("a",Tabs("a","b"),true,true,false,false);
        history.Observe("b",Tabs("a","b"),true,true,false,false);
        Check(!history.Observe("a",Tabs("a","b"),true,false,false,true)&&history.Unresolved,
            "explicit end in one tab cannot end hidden second call");
        Check(history.Observe("b",Tabs("a","b"),true,false,false,true),
            "explicit end in final joined tab ends source");
        // A join seen with no active tab ID and an empty strip cannot be tied to a tab, so the
        // later closure at 104 stays unresolved.
        history.Observe(null,Tabs(Array.Empty<string>()),false,true,false,false);
        Check(!history.Observe("other",Tabs("other"),true,false,true,false)&&history.Unresolved,
            "call with no stable tab ID stays unknown");
        // A fresh join in a sole visible tab gives the call a tab ID again, so closing that tab at
        // 107 ends it.
        history.Observe("only",Tabs("only"),true,true,false,false);
        Check(history.Observe("other",Tabs("other"),true,false,false,false),
            "fresh sole-tab join recovers a previously unavailable tab strip");
        // A tab-identified join followed by an unidentified one leaves a call that closing tab a
        // cannot account for, so the source stays unresolved.
        history.Observe("a",Tabs("a","b"),true,true,false,false);
        history.Observe(null,Tabs(Array.Empty<string>()),false,true,false,false);
        Check(!history.Observe("b",Tabs("b"),true,false,false,false)&&history.Unresolved,
            "unidentified second call prevents ending the whole source");
        Console.WriteLine($"Windows native rule tests: {count} passed");
    }
    /// <summary>
    /// Duplicate IDs collapse into one entry, and an empty array gives an empty set.
    /// </summary>
    internal static HashSet<string> Tabs(params string[] ids) => new HashSet<string>(ids);
}
