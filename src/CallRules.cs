/*
 * Predicates that classify Zoom, Teams and Google Meet window classes, automation ids, URLs and
 * on-screen labels. The label predicates compare exact lowercase strings with single spaces, so
 * raw text should pass through Label first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
static class CallRules
{
 public static bool ZoomConference(string className) => className=="ConfMultiTabContentWndClass";
 public static bool ZoomVideo(string className) => className=="VideoRenderWndClass";
 public static bool ZoomNativeJoined(string windowClass,bool video) => ZoomConference(windowClass)&video;
 public static bool ZoomWebJoined(bool scoped,bool leave,bool meetingInfo) => scoped&leave&meetingInfo;
 public static bool ZoomMeetingInfo(string automationId) => automationId=="meeting-info-indication";
 public static bool IsMeetingUrl(string provider,string raw)
 {
  // Only absolute https URLs qualify. Meet needs a three-four-three lowercase code path such as
  // /abc-defg-hij. Zoom needs a web client join or start path on zoom.us or a subdomain. Teams
  // only needs a listed host.
  if(!Uri.TryCreate(raw,UriKind.Absolute,out var url)||url.Scheme!="https")return false;
  return provider switch{
   "google-meet"=>url.Host=="meet.google.com"&&Regex.IsMatch(url.AbsolutePath,"^/[a-z]{3}-[a-z]{4}-[a-z]{3}/?$"),
   "teams"=>new[]{"teams.live.com","teams.microsoft.com","teams.cloud.microsoft"}.Contains(url.Host),
   "zoom"=>(url.Host is "zoom.us"||url.Host.EndsWith(".zoom.us"))&&Regex.IsMatch(url.AbsolutePath,"^/wc/[0-9]+/(join|start)/?$"),
   _=>false};
 }
 /// <summary>
 /// Example: "  Leave\tMeeting " becomes "leave meeting".
 /// </summary>
 public static string Label(string value)=>Regex.Replace(value.Trim().ToLowerInvariant(),"\\s+"," ");
 public static bool Leave(string label)=>label is "leave"or"leave call"or"leave meeting"or"end"or"end meeting";
 public static bool Mute(string label)=>Regex.IsMatch(label,"^(mute|unmute)( mic| audio)?( \\(.*\\))?$"+"|^turn (off|on) microphone( \\(.*\\))?$");
 public static bool People(string label)=>Regex.IsMatch(label,"^(participants|people|show everyone)( \\([0-9]+\\))?$");
 /// <summary>
 /// Matches clock readings such as 5:07 or 01:02:03, optionally prefixed by "elapsed time ".
 /// </summary>
 public static bool Timer(string label)=>Regex.IsMatch(label,"^(elapsed time )?[0-9]{1,2}:[0-9]{2}(:[0-9]{2})?$");
 public static bool Ended(string label)=>label is "you left the meeting"or"you've left the meeting"or"the meeting has ended"or"this meeting has been ended by host";
 public static bool BrowserHome(string provider,string raw,bool homeControl)
 {
  // A query or fragment disqualifies the URL. A Teams home must also pass IsMeetingUrl with path
  // /v2, and a Meet home is the root, /landing or /home, with a trailing slash allowed.
  if(!homeControl||!Uri.TryCreate(raw,UriKind.Absolute,out var url)||url.Scheme!="https"||url.Query!=""||url.Fragment!="")return false;
  return provider switch{
   "teams"=>IsMeetingUrl(provider,raw)&&url.AbsolutePath.TrimEnd('/')=="/v2",
   "google-meet"=>url.Host=="meet.google.com"&&url.AbsolutePath.TrimEnd('/') is ""or"/landing"or"/home",
   _=>false};
 }
 public static bool HomeControl(string provider,string label)=>provider=="teams"?label=="share link":provider=="google-meet"&&label=="new meeting";
 public static bool PostCallSurvey(string provider,bool qualityQuestion,bool dismiss)=>provider=="teams"&qualityQuestion&dismiss;
 public static bool Joined(string provider,bool scoped,bool leave,bool people)=>(provider=="teams"||provider=="google-meet")&scoped&leave&people;
}
