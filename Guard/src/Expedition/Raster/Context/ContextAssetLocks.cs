/*
 * Opens a fixed set of asset files read-only and keeps them open so they stay pinned while in use.
 * PinIndex checks the height index for reparse-point ancestors, an exact length and a SHA-256
 * digest, then returns the stream rewound. Open passes each entry of ContextFixedAssets.All to
 * GuardSupport.Pin through StartupBudget.Each, adds the index, and collects every stream in one
 * list that Dispose closes. CatalogPins holds constant digest strings and manifest rows.
 */
using System;
using System.Security.Cryptography;
using Expedition.Raster;
namespace Expedition.Raster.Context {
  internal sealed class ContextAssetLocks : IDisposable {
    internal static System.IO.FileStream PinIndex(string path) {
      return PinIndex(path, () => {});
    }
    /// <summary>
    /// The check callback runs between steps so a caller can abort mid-way. Any exception after the
    /// stream opens disposes it before rethrowing.
    /// </summary>
    internal static System.IO.FileStream PinIndex(string path,Action check) {
      check();
      ExpeditionResourceGuard.GuardSupport.NoReparseAncestors(path);
      check();
      // FileShare.Read lets other readers in but refuses writers while this stream is open.
      System.IO.FileStream value=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
      try {
        check();
        // The size test runs first, so a wrong-sized file fails without being hashed.
        if(value.Length!=2173191) throw new ExpeditionResourceGuard.GuardFailure("fixed-height-index-size",0);
        using(var hash=SHA256.Create()){
          string digest=BitConverter.ToString(hash.ComputeHash(value)).Replace("-","");
          if(digest!="1E471BD38D861AFD12144ED68F9E627A27686BA112230A4AB2AD77A49025398D") throw new ExpeditionResourceGuard.GuardFailure("fixed-height-index-sha",0);
        }
        check();
        // ComputeHash read the stream to its end, so the caller would otherwise start reading at
        // EOF.
        value.Position=0;
        check();
        return value;
      } catch {
        value.Dispose();
        throw;
      }
    }
    /// <summary>
    /// Streams owned by this instance and closed together by Dispose.
    /// </summary>
    private readonly System.Collections.Generic.List<System.IO.FileStream> held=new System.Collections.Generic.List<System.IO.FileStream>();
    internal static ContextAssetLocks Open(string folder) {
      return Open(folder,()=>{});
    }
    internal static ContextAssetLocks Open(string folder,Action check) {
      ContextAssetLocks result=new ContextAssetLocks();
      try {
        // The entry count is checked before any file is opened.
        if(ContextFixedAssets.All.Length!=1878) throw new ExpeditionResourceGuard.GuardFailure("fixed-context-assets-count",0);
        // file[0] is a path relative to folder, and file[1] is passed to Pin unchanged.
        Expedition.Raster.PortableProfile.StartupBudget.Each(ContextFixedAssets.All,file=>result.held.Add(ExpeditionResourceGuard.GuardSupport.Pin(System.IO.Path.Combine(folder,file[0]),file[1])),check);
        result.held.Add(PinIndex(System.IO.Path.Combine(folder, "height-index.bin"),check));
        return result;
      } catch {
        // Closes the streams pinned so far so a failed Open leaves no file locked.
        result.Dispose();
        throw;
      }
    }
    public void Dispose() {
      foreach(var stream in held) stream.Dispose();
      // Emptying the list makes a second Dispose call do nothing.
      held.Clear();
    }
  }
  internal static class CatalogPins {
internal const string RuntimeSha="758AC99771D4977054C0CB6D14209F0FEC8B103ADDD9C6DC8576DA4F18F969D0";
internal const string CatalogueSha="6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A";
/// <summary>
/// Each row holds four strings, beginning with a manifest path.
/// </summary>
internal static readonly string[][] Groups=new []{
new []{"maps/display-00/manifest.json","BB40C928A0A0107EE39A3DEFDC5671016D49E2881F4411B99A4C6FC5A351F6BD","37AE1AFA99DE0A5D6992E6AFC380D2C316BD8F7C9B8AACB72593E27508F57BA1","display-8fdf0f0daa885a76"},
new []{"maps/display-01/manifest.json","B10BD6EA88A4CCFA6F13C6F65DF7BD0B6C1FB2A223F6D70E7C4106B1D8F32F8C","2306FE97C48833A6B441842EA50B7114FAC3528BE44DD672E3613CF1171F36D7","display-9d3cbf7761633ba4"},
new []{"maps/display-02/manifest.json","0F5F22A06B48A5D6769C8240F1F3F0FAE77CA7606DC55A91CC33246AF0808062","2997539D003A46DDC254E0B92638ABB43C00CA43EB6B5DE449C70ED3B2959AFC","display-9d627e17b9f6975b"},
new []{"maps/display-03/manifest.json","C104B7B87ED74FAA6640DFDCD93EE97825E4D6298F501823CD2787D94266270F","E131F07D6E5AB9AD4C14C580EA90B1CA320F616E45A4C68C937281B62EBCA963","display-88888099ee0a9217"},
new []{"maps/display-04/manifest.json","743D106865FA77AFB6676A7711DA31675DBF367AB0BA32FECFAD0A3075348603","938E67337F1A011E6BFE7BCCE129C944E20FDD6E3541A1D18ED3000765E5AF85","display-fdd2a5b78d57b9b6"},
new []{"maps/display-05/manifest.json","03BBB3FA4EC013B95756A9947279404FD708BE1386E4AC26494AC3CDDD3B2BF3","168F756FCEEA7C8E55AD88926A140326B9F1084268C11C348D05B3020EE429C6","display-d52cd06d05de5f39"},
new []{"maps/display-06/manifest.json","87142337CDE92F271F0C3164EC1BDE9C0F42A9F223C48EB98EAD236FAD7C4A99","B9E7665C8DA81BD7098385C4F3434631D4AAEE4CCFB72F7EE95B80C5C24285D6","display-d8c3f729a99ab468"}
};
  }
}
