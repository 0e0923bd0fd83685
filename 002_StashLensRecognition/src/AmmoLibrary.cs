/*
 * Loads an ammunition library from a directory, verifies it, and answers lookups against it. Load
 * reads manifest.json, checks each listed file's size and SHA-256, then cross-checks catalog.json
 * rows against the snapshot before it builds the instance. Afterwards only files named in the
 * manifest are opened, and each is resolved through SafePath. The title font is trained from grid
 * tiles on first use. Rating turns the per-class guideline of all matching rounds into a badge,
 * and PreferNewer merges two record sets by keeping the newest record per id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using StashLens.Models;

namespace StashLens.Recognition;
public sealed class AmmoLibrary
{
    private readonly string _directory;
    /// <summary>
    /// Relative paths exactly as the manifest spells them, compared ordinally, so a lookup must use
    /// the same case and separators.
    /// </summary>
    private readonly HashSet<string> _files;
    /// <summary>
    /// Built on the first TitleFont call; the default Lazy mode runs BuildTitleFont once even under
    /// concurrent access.
    /// </summary>
    private readonly Lazy<InventoryFontOcr> _titleFont;
    public string DirectoryPath => _directory;
    public AmmoMetadataSnapshot Snapshot { get; }
    public IReadOnlyList<LibraryRound> Rounds { get; }
    public DateTimeOffset CapturedAt => Snapshot.RetrievedAt;
    private AmmoLibrary(string directory, HashSet<string> files, AmmoMetadataSnapshot snapshot, LibraryRound[] rounds)
    { _directory=directory; _files=files; Snapshot=snapshot; Rounds=Array.AsReadOnly(rounds); _titleFont=new(BuildTitleFont); }
    public static AmmoLibrary Load(string directory)
    {
        string manifestPath=Path.Combine(directory,"manifest.json");
        // The manifest is capped at 2 MiB before it is parsed.
        if(!File.Exists(manifestPath)||new FileInfo(manifestPath).Length>2097152)throw new InvalidDataException("Ammunition library manifest is missing or oversized");
        var manifest=JsonSerializer.Deserialize<LibraryManifest>(File.ReadAllBytes(manifestPath),HybridRecognizer.JsonOptions)??throw new InvalidDataException("Invalid ammunition library manifest");
        // Accepts only schema 1, 1 to 5000 files, a capture time at most five minutes ahead, and
        // at most 256 MiB in total; negative sizes count as zero here and are rejected per file
        // below.
        if(manifest.Schema!=1||manifest.Files==null||manifest.Files.Length<1||manifest.Files.Length>5000||manifest.CapturedAt>DateTimeOffset.UtcNow.AddMinutes(5)||manifest.Files.Sum(f=>Math.Max(0L,f.Bytes))>268435456)throw new InvalidDataException("Unsupported ammunition library size or version");
        var files=new HashSet<string>(StringComparer.Ordinal);
        foreach(var f in manifest.Files)
        {
            // Add returns false for a repeated path, so duplicates fail. Each file is limited to
            // 64 MiB.
            if(!files.Add(f.Path)||f.Bytes<0||f.Bytes>64*1024*1024||f.Sha256.Length!=64)throw new InvalidDataException("Invalid or duplicate ammunition library file");
            string path=SafePath(directory,f.Path);
            if(!File.Exists(path)||new FileInfo(path).Length!=f.Bytes)throw new InvalidDataException("Ammunition library file missing or incomplete: "+f.Path);
            // The digest is lowercase hex compared ordinally, so the manifest must store lowercase
            // hashes.
            using var input=File.OpenRead(path); string hash=Convert.ToHexStringLower(SHA256.HashData(input)); if(!hash.Equals(f.Sha256,StringComparison.Ordinal))throw new InvalidDataException("Ammunition library checksum mismatch: "+f.Path);
        }
        // Being listed means these files were also size and hash checked in the loop above.
        foreach(var required in new[]{"catalog.json","snapshot.json","grid-references.json","masked-references.json"})if(!files.Contains(required))throw new InvalidDataException("Required ammunition library file missing: "+required);
        var docPath=Path.Combine(directory,"catalog.json"); var doc=JsonSerializer.Deserialize<LibraryDocument>(File.ReadAllBytes(docPath),HybridRecognizer.JsonOptions)??throw new InvalidDataException("Invalid ammunition library catalog");
        var snapshot=AmmoMetadataService.LoadCache(Path.Combine(directory,"snapshot.json"));
        // Manifest, catalog and snapshot must share one capture time, and there must be exactly
        // one catalog row per snapshot item with no repeated ItemId.
        if(doc.Schema!=1||doc.Mode!="PvP"||doc.CapturedAt!=manifest.CapturedAt||snapshot.RetrievedAt!=doc.CapturedAt||doc.Rounds==null||doc.Rounds.Length!=snapshot.Items.Count||snapshot.Items.Count==0||doc.Rounds.Select(r=>r.ItemId).Distinct(StringComparer.Ordinal).Count()!=doc.Rounds.Length)throw new InvalidDataException("Ammunition library identity scope is inconsistent");
        foreach(var row in doc.Rounds)
        {
            var item=snapshot.Items.SingleOrDefault(i=>i.ItemId==row.ItemId);
            // GetProperty throws if Kappa lacks item.id or penetrationPower, so a malformed row
            // also aborts the load.
            if(item==null||item.Code!=row.Code||item.Calibre!=row.Calibre||item.FullName!=row.FullName||item.Penetration!=row.Penetration||row.Kappa.GetProperty("item").GetProperty("id").GetString()!=item.ItemId||row.Kappa.GetProperty("penetrationPower").GetInt32()!=item.Penetration)throw new InvalidDataException("Ammunition chart and item identities disagree");
            // Every image path a row references must be covered by the manifest.
            foreach(string? p in new[]{row.BasePath,row.GridPath,row.IconPath,row.Eft?.PhotoPath}) if(p!=null&&!files.Contains(p))throw new InvalidDataException("Unbound ammunition photo path");
        }
        return new AmmoLibrary(directory,files,snapshot,doc.Rounds);
    }
    public IReadOnlyList<IconReference> GridReferences(IEnumerable<VerifiedAmmoItem> items)=>ReferenceBootstrap.LoadCache(Path.Combine(_directory,"grid-references.json"),items);
    public IReadOnlyList<MaskedIconReference> MaskedReferences(IEnumerable<VerifiedAmmoItem> items)=>MaskedReferenceBootstrap.LoadCache(Path.Combine(_directory,"masked-references.json"),items);

    public InventoryFontOcr TitleFont()=>_titleFont.Value;
    private InventoryFontOcr BuildTitleFont()
    {
        var tiles=new List<FontTrainingTile>();
        foreach(var round in Rounds)
        {
            // The grid path is switched to its .png form with forward slashes; a tile is skipped
            // if that file is not listed.
            string? rel=round.GridPath==null?null:Path.ChangeExtension(round.GridPath,".png").Replace('\\','/');
            if(rel==null||!_files.Contains(rel))continue;
            var image=ReferenceImageDecoder.DecodeAlpha(File.ReadAllBytes(SafePath(_directory,rel)));
            if(image.Width!=64||image.Height!=64)continue;
            var rgb=new byte[62*62*3];
            // Crops the one-pixel border and drops alpha: output pixel (0,0) reads source pixel
            // (1,1), byte offset (1*64+1)*4 = 260.
            for(int y=0;y<62;y++)for(int x=0;x<62;x++)for(int c=0;c<3;c++)rgb[(y*62+x)*3+c]=image.Rgba[((y+1)*64+x+1)*4+c];
            // The round's Code is the text label the font learns for this tile.
            tiles.Add(new(new(62,62,rgb),round.Code,"checksum-verified source caption: "+round.ItemId+"; "+rel));
        }
        return InventoryFontOcr.Train(tiles);
    }
    public string? PreviewPath(LibraryRound row)
    {
        // Prefers the photo, then the base image, then the icon, returning the first whose .png
        // form is listed.
        foreach(string? candidate in new[]{row.Eft?.PhotoPath,row.BasePath,row.IconPath})
        {
            if(candidate==null)continue;
            string? rel=Path.ChangeExtension(candidate,".png").Replace('\\','/');
            if(_files.Contains(rel))return SafePath(_directory,rel);
        }
        return null;
    }
    public ArmorRatingBadge? Rating(string? code,string? calibre,int? penetration,int armorClass)
    {
        if(code==null||calibre==null||penetration==null||armorClass<1||armorClass>6)return null;
        // Several rounds can share a normalized code, calibre and penetration, and all of them
        // must then agree.
        var matches=Rounds.Where(r=>AmmoCatalog.Normalize(r.Code)==AmmoCatalog.Normalize(code)&&r.Calibre==calibre&&r.Penetration==penetration).ToArray();
        // Load guarantees each round has exactly one snapshot item, so Single finds one here.
        if(matches.Length==0||matches.Any(r=>!Snapshot.Items.Single(i=>i.ItemId==r.ItemId).PenetrationApplicable))return null;
        var values=new List<int>();
        foreach(var round in matches)
        {
            // The class value may be a JSON string or number. A missing key, an unparsable value,
            // or a value outside 0 to 6 for any match gives no badge.
            if(round.Eft==null||!round.Eft.Row.TryGetProperty("class"+armorClass,out var classValue)||!int.TryParse(classValue.ValueKind==JsonValueKind.String?classValue.GetString():classValue.GetRawText(),out int rating)||rating<0||rating>6)return null;
            values.Add(rating);
        }
        if(values.Distinct().Count()!=1)return null;
        int grade=values[0];
        // The tier is one above the grade, so grade 0 shows as Tier 1 and grade 6 as Tier 7.
        return new($"Tier {grade+1}",ArmorRatingColors.Hex(grade),armorClass,grade,$"EFT Ammo guideline vs armour class {armorClass}: {grade}/6 ({ArmorRatingColors.Label(grade)}). Captured {CapturedAt:yyyy-MM-dd}.");
    }
    public static IReadOnlyList<T> PreferNewer<T>(IEnumerable<T> bundled,IEnumerable<T> current,Func<T,string> id,Func<T,string> source)
    {
        // Records with a null id are dropped. Grouping keeps input order and OrderByDescending is
        // stable, so on equal dates the bundled record wins, and undated records lose to dated
        // ones.
        return bundled.Concat(current).Where(r=>id(r)!=null).GroupBy(r=>id(r),StringComparer.Ordinal)
            .Select(g=>g.OrderByDescending(r=>SourceDate(source(r))).First()).ToArray();
    }
    private static DateTimeOffset SourceDate(string? source)
    {
        // Reads the source as semicolon-separated parts and takes the text after "retrieved_utc="
        // in the first part that starts with it; with no such part the date is MinValue.
        string? value=(source??"").Split(';').Select(p=>p.Trim()).FirstOrDefault(p=>p.StartsWith("retrieved_utc=",StringComparison.Ordinal))?["retrieved_utc=".Length..];
        return DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var t)?t:DateTimeOffset.MinValue;
    }
    private static string SafePath(string root,string relative)
    {
        // Also rejects empty segments, so "a//b" fails, and any colon, which excludes drive
        // letters.
        if(string.IsNullOrWhiteSpace(relative)||relative.Contains(':')||Path.IsPathRooted(relative)||relative.Split('/','\\').Any(p=>p is "." or ".."or""))throw new InvalidDataException("Invalid library path");
        string full=Path.GetFullPath(Path.Combine(root,relative)),rootPrefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // The root prefix ends in a separator, so a sibling such as "lib2" never passes for root
        // "lib". The comparison ignores case.
        return full.StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase)?full:throw new InvalidDataException("Library path escapes its root");
    }
    private sealed record LibraryManifest(int Schema,DateTimeOffset CapturedAt,ManifestFile[] Files);
    private sealed record ManifestFile(string Path,long Bytes,string Sha256);
    private sealed record LibraryDocument(int Schema,DateTimeOffset CapturedAt,string Mode,LibraryRound[] Rounds);
}
/// <summary>
/// Maps grades 0 to 6 to a colour and a label by index; any other grade throws.
/// </summary>
public static class ArmorRatingColors
{
    private static readonly string[] Palette={"#cf0b04","#dc3b07","#ea6b0a","#f99d10","#c0b825","#87d43d","#4cf057"};
    private static readonly string[] Labels={"Pointless","It's possible, but…","Magdump only","Slightly effective","Effective","Very effective","Basically ignores"};
    public static string Hex(int grade)=>grade is >=0 and<7?Palette[grade]:throw new ArgumentOutOfRangeException(nameof(grade));
    public static string Label(int grade)=>grade is >=0 and<7?Labels[grade]:throw new ArgumentOutOfRangeException(nameof(grade));
}
