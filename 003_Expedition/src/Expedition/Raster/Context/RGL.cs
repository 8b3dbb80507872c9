using System;
using System.Security.Cryptography;
using Expedition.Raster;
namespace Expedition.Raster.Context {
  internal sealed class ContextAssetLocks : IDisposable {
    internal static System.IO.FileStream PinIndex(string path) {
      return PinIndex(path, () => {});
    }
    /// <summary>
    /// The check callback runs between every step so a caller can abort mid-verification; anything
    /// it throws closes the stream through the catch.
    /// </summary>
    internal static System.IO.FileStream PinIndex(string path,Action check) {
      check();
      // Paths with a reparse point above them are refused before the file is opened.
      ExpeditionResourceGuard.GuardSupport.NoReparseAncestors(path);
      check();
      // FileShare.Read lets other readers open the file but blocks writers while this stream is
      // held, so the hashed bytes stay the bytes in use.
      System.IO.FileStream value=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
      try {
        check();
        // The size is compared first so a wrong-length file fails without being hashed.
        if(value.Length!=2173191) throw new ExpeditionResourceGuard.GuardFailure("fixed-height-index-size",0);
        using(var check2=SHA256.Create()){
          // BitConverter yields "AB-CD-..." in upper case; removing the dashes gives the same
          // upper-case hex as the pinned value.
          string digest=BitConverter.ToString(check2.ComputeHash(value)).Replace("-","");
          if(digest!="3F9B7623E299C6D65C1EAF2DA1669DF9E7E82A7C016FF15C8651B8FF5E36D86D") throw new ExpeditionResourceGuard.GuardFailure("fixed-height-index-sha",0);
        }
        check();
        // Hashing read the stream to its end, so it is rewound before the caller reads the index.
        value.Position=0;
        check();
        return value;
      } catch {
        value.Dispose();
        throw;
      }
    }
    private readonly System.Collections.Generic.List<System.IO.FileStream> held=new System.Collections.Generic.List<System.IO.FileStream>();
    internal static ContextAssetLocks Open(string folder) {
      return Open(folder,()=>{});
    }
    internal static ContextAssetLocks Open(string folder,Action check) {
      ContextAssetLocks result=new ContextAssetLocks();
      try {
        // A changed asset table fails here before any file is opened.
        if(ContextFixedAssets.All.Length!=1878) throw new ExpeditionResourceGuard.GuardFailure("fixed-context-assets-count",0);
        Expedition.Raster.PortableProfile.StartupBudget.Each(ContextFixedAssets.All,file=>result.held.Add(ExpeditionResourceGuard.GuardSupport.Pin(System.IO.Path.Combine(folder,file[0]),file[1])),check);
        result.held.Add(PinIndex(System.IO.Path.Combine(folder, "height-index.bin"),check));
        return result;
      } catch {
        // Streams pinned before a failure are released so no file stays locked.
        result.Dispose();
        throw;
      }
    }
    public void Dispose() {
      foreach(var check in held) check.Dispose();
      held.Clear();
    }
  }
  internal static class CatalogPins {
internal const string RuntimeSha="6AA0CF4AFD3B2B396E0779D7475CD04481827A82A7B407539D47CCEB187E1870";
internal const string CatalogueSha="7CDE567FC2BBFF5574DB99BF6F97D7902611263E2A8614BC4C6789E2AC8C3399";
/// <summary>
/// Each row holds a manifest path, two hashes and a display name.
/// </summary>
internal static readonly string[][] Groups=new []{
new []{"maps/display-00/manifest.json","8A754D94B2F28E53295685AD681BBBEB01FFE6883A0910FDD6680F3440F0AC4C","9400FCCD3842605AC0A7153C3F11A24C17480BD0817C3190EB9C8AD889F3FE04","display-8fdf0f0daa885a76"},
new []{"maps/display-01/manifest.json","FD8A035AA347EC319ECD12202F1709AB2F4A2D78241B2340D85DA2A8D7190F04","E16243A4EE3C65F59154886F4F98CA85A5636005B4109E98857B49EC09819520","display-9d3cbf7761633ba4"},
new []{"maps/display-02/manifest.json","527760361C5B6907A6A600597E54D1DCEB9C07872EAE76AC8620423588AE9DFF","9633221BB1E2B3490DDD14086FFFFDFB95B57BF191E2547E2A1DA20B308C0693","display-9d627e17b9f6975b"},
new []{"maps/display-03/manifest.json","FBC6BC0EDE2C406D980565AA3F2057CAC51F7E723C1FC2FBF45A431889C95026","9FD4EF523BFFB546D16FD082C1AF7F324BDD7191AFB6C9545ED0AFC3F5116159","display-88888099ee0a9217"},
new []{"maps/display-04/manifest.json","CAD12296E98D1E22C1C16D7F623987F1F478ED8219222C5F6A032301F8097F5C","B091FF642D0997249679AD851E53E332739C147A925E2D54E84AC4A343CCE44F","display-fdd2a5b78d57b9b6"},
new []{"maps/display-05/manifest.json","4EB789E59F78E7454EF4C1E0E73445FBE2BAAFE67524C53B108883D612D34012","8694A8FA9A042EE6EA0C4D448509480047412CDA7260E38C5572F48DDC79F470","display-d52cd06d05de5f39"},
new []{"maps/display-06/manifest.json","D83195BD16FE86D0B0F6276C80F600DB9403530554D28F0D98F1C2307006032F","16F5B2E52D7485166098F730813F6561EBD8C905F4F46E53FA8DC0C779F658F1","display-d8c3f729a99ab468"}
};
  }
}
