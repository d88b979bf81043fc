/*
 * Builds the flat list of presentation items, each with a key, location, support flag and default
 * index, for the MusicBee host, charm launchers, charm dashboard and desktop entries, and saved
 * window pages. Manifests are read from a "charms" folder beside the settings file. Build combines
 * projections and HUD catalogs from the page and service handlers with its own entries. A running
 * counter assigns DefaultIndex: MusicBee gets 0, launch entries start at 10, then HUD and Saved
 * sets, then charm entries, then saved pages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalreRio.REST.Handlers;
using ZalreRio.Core;
namespace ZalreRio.REST{public static class CharmPresentationCatalog{
 /// <summary>
 /// Without a settings path there is no folder to scan, so an empty list is returned.
 /// </summary>
 public static List<CharmManifest> Load(HubSettings settings){if(string.IsNullOrEmpty(settings?.SettingsPath))return new List<CharmManifest>();return CharmLoader.LoadAllUnfiltered(Path.Combine(Path.GetDirectoryName(settings.SettingsPath),"charms"),null,false);}
 /// <summary>
 /// Null manifests and manifests without an Id are dropped. The page projection gets a fresh policy
 /// with an empty Hidden list rather than the user's bar settings.
 /// </summary>
 public static List<CharmPresentationItem> Build(HubSettings settings,IReadOnlyList<CharmManifest> manifests){var items=new List<CharmPresentationItem>();var loaded=(manifests??new CharmManifest[0]).Where(x=>x!=null&&!string.IsNullOrEmpty(x.Id)).ToList();var policy=new CharmBarSettings{Hidden=new System.Collections.Generic.List<string>()};
  var pageMembers=CharmPagesHandler.Project(loaded,false,policy,true);var services=CharmServicesHandler.Project(loaded,false);
  items.AddRange(CharmServicesHandler.HudCatalog(loaded,settings.RequireCharmRegistration));
  items.AddRange(CharmPagesHandler.HudViewCatalog(loaded,settings.CharmBar,settings.AriaEnabled,settings.RequireCharmRegistration));
  // Charms named in the default bar order come first in that order, and the rest follow
  // case-insensitively by Id. For example, default [a,b] and charms c,b,a give a,b,c.
  var defaultOrder=new CharmBarSettings().Order;loaded=loaded.OrderBy(x=>defaultOrder.Contains(x.Id)?defaultOrder.IndexOf(x.Id):int.MaxValue).ThenBy(x=>x.Id,System.StringComparer.OrdinalIgnoreCase).ToList();
  items.Add(Host("musicbee","MusicBee",0,"🐝"));int order=10;
  foreach(var service in services.OrderBy(x=>x.Id,System.StringComparer.OrdinalIgnoreCase)){
   var charm=loaded.First(x=>string.Equals(x.Id,service.Id,System.StringComparison.OrdinalIgnoreCase));var supported=CharmLoader.IsRenderable(charm,settings.RequireCharmRegistration);
   // A "post" launch kind is labelled as a verb, and every other kind as an app.
   string suffix=service.LaunchKind=="post"?" (verb)":" (app)";
   items.Add(new CharmPresentationItem{Key=CharmPresentation.Key("launch",service.Id),Label=service.Label+suffix,Location="desktop",Icon=CharmPagesHandler.SafeIcon(charm.Icon),Supported=supported,UnavailableReason=supported?null:"Active registration required",DefaultShown=CharmPresentation.DefaultShown(charm,"desktop",true),DefaultIndex=order++});
  }
  items.Add(Host("hud","HUD",order++,"🖥"));items.Add(Host("sets","Saved sets",order++,"▤"));
  foreach(var charm in loaded){
   var supported=CharmLoader.IsRenderable(charm,settings.RequireCharmRegistration);var ariaAllowed=settings.AriaEnabled||!string.Equals(charm.Id,"aria",System.StringComparison.OrdinalIgnoreCase);
   var endpointsAllowed=!string.Equals(charm.Id,"endpoints",System.StringComparison.OrdinalIgnoreCase);
   var pageMember=pageMembers.FirstOrDefault(x=>string.Equals(x.WindowId,"charm."+charm.Id,System.StringComparison.OrdinalIgnoreCase));
   string label=string.IsNullOrEmpty(charm.Label)?charm.Id:charm.Label;
   foreach(var location in new[]{"dashboard","desktop"}){
    // Dashboard entries always count as having an action. A charm that has a launch service but no
    // page window gets no desktop charm entry, because its launch item already sits on the
    // desktop.
    bool hasAction=location=="dashboard"||pageMember!=null;if(location=="desktop"&&pageMember==null&&services.Any(x=>string.Equals(x.Id,charm.Id,System.StringComparison.OrdinalIgnoreCase)))continue;
    bool visibleSupported=supported&&ariaAllowed&&hasAction;
    // The unavailable reason is chosen in priority order: inactive charm, then ARiA disabled, then
    // no window action. The desktop player is pinned to int.MaxValue-1 so it sorts near the end,
    // and it does not consume a counter value.
    items.Add(new CharmPresentationItem{Key=CharmPresentation.Key("charm",charm.Id),Label=label,Location=location,Icon=CharmPagesHandler.SafeIcon(charm.Icon),Supported=visibleSupported,UnavailableReason=visibleSupported?null:(!supported?"Charm is not active":(!ariaAllowed?"ARiA is disabled":"No desktop window action")),DefaultShown=CharmPresentation.DefaultShown(charm,location,endpointsAllowed),DefaultIndex=location=="desktop"&&string.Equals(charm.Id,"player",System.StringComparison.OrdinalIgnoreCase)?int.MaxValue-1:order++});
   }
  }
  // Blank names and case-insensitive duplicates are skipped.
  foreach(var extra in (settings.CharmBar?.WindowPages??new System.Collections.Generic.List<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase)){
   // Only a bare file name with no slash, backslash or colon passes, so "../x" or "C:x" is
   // unsupported. A name that passes is then supported only if name.html exists in the pages
   // folder.
   bool savedSafe=Path.GetFileName(extra)==extra&&extra.IndexOfAny(new[]{'/','\\',':'})<0;
   bool supported=savedSafe&&File.Exists(Path.Combine(settings.ResolvedPagesPath,extra+".html"));
   items.Add(new CharmPresentationItem{Key=CharmPresentation.Key("page",extra),Label=extra,Location="desktop",Supported=supported,UnavailableReason=supported?null:"Page is unavailable",DefaultShown=true,DefaultIndex=order++});
  }
  return items;}
 /// <summary>
 /// Host entries are always supported and shown by default on the desktop.
 /// </summary>
 static CharmPresentationItem Host(string id,string label,int index,string icon){return new CharmPresentationItem{Key=CharmPresentation.Key("host",id),Label=label,Icon=icon,Location="desktop",Supported=true,DefaultShown=true,DefaultIndex=index};}
}}
