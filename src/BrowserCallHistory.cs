/*
 * Tracks which browser tabs hold a joined call across repeated snapshots. Observe returns true
 * only on the snapshot where the call stops being unresolved.
 */
using System.Collections.Generic;
sealed class BrowserCallHistory
{
 readonly HashSet<string> joinedTabs=new();
 bool untrackedCall;
 string? homeTab;
 public bool Unresolved=>untrackedCall||joinedTabs.Count>0;
 public bool Observe(string? selected,HashSet<string> tabs,bool tabsComplete,bool joined,bool readableHome,bool readableEnd=false)
 {
  if(joined)
  {
   if(selected==null||!tabsComplete||!tabs.Contains(selected))untrackedCall=true;
   else if(joinedTabs.Count<128){joinedTabs.Add(selected);if(tabs.Count==1)untrackedCall=false;}
   else untrackedCall=true;
   homeTab=null;
   return false;
  }
  var wasUnresolved=Unresolved;
  if(tabsComplete)joinedTabs.RemoveWhere(tab=>!tabs.Contains(tab));
  if(tabsComplete&&selected!=null&&readableEnd)joinedTabs.Remove(selected);
  if(tabsComplete&&selected!=null&&joinedTabs.Contains(selected)&&readableHome)
  {
   // A joined tab is dropped only after its home page is seen in two consecutive non-joined
   // snapshots; any other snapshot resets homeTab.
   if(homeTab==selected)joinedTabs.Remove(selected);
   homeTab=selected;
  }
  else homeTab=null;
  return wasUnresolved&&!Unresolved;
 }
}
