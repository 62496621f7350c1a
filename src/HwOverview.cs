/*
 * Gathers a one-time hardware and Windows snapshot for an overview display, covering CPU, board
 * and firmware, memory modules, graphics adapters, drives and OS security settings, mostly through
 * WMI, the registry and native calls. HwOverview.Get builds the snapshot by running six readers in
 * a fixed order, each filling its own fields of one new instance. It keeps the result in a static
 * cache guarded by a lock. CoreLayout separately walks the Windows per-core processor records to
 * build a per-core list and mark Performance and Efficiency cores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MelriVan {
  // One memory module.
  public class OvDimm { public string Slot, Type, Form, Maker, Part, Voltage; public long Bytes; public int Speed, Configured; }
  // One graphics processor.
  public class OvGpu { public string Name, Vendor, Driver, DriverDate, Mode; public long Vram; public bool Integrated; }
  // One storage drive.
  public class OvDrive { public string Model, Bus, Media; public long Bytes; public int Health; }
  // One yes/no fact; Known is false where the PC didn't say either way.
  public class OvFlag { public string Name, Tip; public bool Has, Known = true; public OvFlag(string name, bool has, string tip) { Name = name; Has = has; Tip = tip; } }

  // Everything shown on the Overview tab: the compact summary (CPU name, speed, cores,
  // memory, GPU, drives) and the detailed facts behind it (features, security settings).
  public class HwOverview {
    public string CpuName, CpuVendor, CpuBrand, CpuSeries, Codename, Stepping, Socket, Microcode, Architecture;
    public int Cores, Threads, PCores, ECores, BaseMhz;
    public string Make, Model, Board, Chipset, Bios, BiosDate, Firmware, SecureBoot, Tpm, Os;
    public long MemTotal; public string MemType, MemChannels; public int MemSlots;
    public bool Hypervisor;
    public List<string> Caches = new List<string>();
    public List<OvFlag> Features = new List<OvFlag>(), OsFlags = new List<OvFlag>();
    public List<OvDimm> Dimms = new List<OvDimm>();
    public List<OvGpu> Gpus = new List<OvGpu>();
    public List<OvDrive> Drives = new List<OvDrive>();

    /// <summary>
    /// Guards both cached and cachedAt, so two callers never build snapshots at once and never read
    /// a half-updated cache.
    /// </summary>
    static readonly object gate = new object();
    static HwOverview cached; static DateTime cachedAt;

    // Tests can install a fixed snapshot in place of the real WMI queries below.
    public static Func<HwOverview> TestOverride;

    // A cached snapshot while it is less than five minutes old, unless a fresh one is asked for.
    public static HwOverview Get(bool fresh = false) {
      // When the fake-sensors variable is "1", the demo factory is found by reflection and
      // installed only once, because TestOverride is no longer null afterwards. If the demo type
      // is absent, t is null and the real readers run.
      if (TestOverride == null && Environment.GetEnvironmentVariable("MELRIVAN_FAKE_SENSORS") == "1") {
        var t = Type.GetType("MelriVan.OverviewDemo");
        if (t != null) TestOverride = (Func<HwOverview>)Delegate.CreateDelegate(
            typeof(Func<HwOverview>), t.GetMethod("Make"));
      }
      // An override skips the lock and the cache entirely, so every call gets whatever the factory
      // returns.
      if (TestOverride != null) return TestOverride();
      lock (gate) {
        // Cache hit example: a snapshot stored at 10:00 is returned at 10:04 but rebuilt at 10:05.
        // Passing fresh=true always rebuilds and replaces the cache.
        if (!fresh && cached != null && (DateTime.Now - cachedAt).TotalMinutes < 5) return cached;
        var h = new HwOverview();
        // ReadBoard must run before ReadWindows, because ReadWindows builds its Hypervisor flag
        // from the field ReadBoard sets. Each reader is wrapped on its own, so one failure leaves
        // only that reader's fields at their defaults.
        Try(h.ReadCpu); Try(h.ReadBoard); Try(h.ReadMemory); Try(h.ReadGpus);
        Try(h.ReadDrives); Try(h.ReadWindows);
        cached = h; cachedAt = DateTime.Now;
        return h;
      }
    }
    /// <summary>
    /// Swallows the exception after logging its message, so a partly filled snapshot is still
    /// cached and returned.
    /// </summary>
    static void Try(Action a) { try { a(); } catch (Exception e) { StartLog.Write("overview part failed: " + e.Message); } }

    void ReadCpu() {
      var p = Wmi.First("SELECT Name, Manufacturer, Description, SocketDesignation, MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors, Architecture FROM Win32_Processor");
      if (p != null) {
        CpuName = Fmt.Clean(Wmi.S(p, "Name"));
        string mfg = Wmi.S(p, "Manufacturer") ?? "";
        // The vendor tests run in order and the first hit wins. When nothing matches, the raw
        // Manufacturer text is kept, which is "" when WMI gave null.
        CpuVendor = mfg.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel"
                  : mfg.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD"
                  : mfg.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0 || (CpuName ?? "").Contains("Snapdragon") ? "Qualcomm" : mfg;
        Socket = Fmt.Clean(Wmi.S(p, "SocketDesignation"));
        // Wmi.L values are narrowed to int here; MaxClockSpeed is in MHz.
        BaseMhz = (int)Wmi.L(p, "MaxClockSpeed");
        Cores = (int)Wmi.L(p, "NumberOfCores"); Threads = (int)Wmi.L(p, "NumberOfLogicalProcessors");
        long arch = Wmi.L(p, "Architecture");
        // Any Architecture code other than the four mapped ones leaves the field null.
        Architecture = arch == 9 ? "x64" : arch == 12 ? "ARM64" : arch == 0 ? "x86" : arch == 5 ? "ARM" : null;
        int fam, mod, st;
        // Example: a Description of "Family 6 Model 154 Stepping 3" gives Stepping "Family 6,
        // model 154 (0x9A), stepping 3", and CodenameFor maps it to "Alder Lake".
        if (ParseFms(Wmi.S(p, "Description"), out fam, out mod, out st)) {
          Stepping = "Family " + fam + ", model " + mod + " (0x" + mod.ToString("X") + "), stepping " + st;
          Codename = CodenameFor(CpuVendor, fam, mod, CpuName);
        }
      }
      // The product-line name ("CORE i5", "RYZEN 7"), taken out of the whole brand string.
      string nm = CpuName ?? "";
      Match cm;
      // Example traces: a matched "i7" becomes "CORE i7", while a matched "Ultra  7" has its
      // spaces collapsed and is upper-cased to "CORE ULTRA 7". The branches below are tried in
      // order, and CpuSeries stays null if none matches.
      if ((cm = Regex.Match(nm, @"Core\s*(?:\(TM\))?\s*(Ultra\s*\d|i\d)", RegexOptions.IgnoreCase)).Success) {
        string g = Regex.Replace(cm.Groups[1].Value, @"\s+", " ");  // "ULTRA 7" -> "Ultra 7"
        CpuSeries = "CORE " + (g.StartsWith("U", StringComparison.OrdinalIgnoreCase) ? g.ToUpperInvariant() : g.ToLowerInvariant());
      }
      else if ((cm = Regex.Match(nm, @"Ryzen\s*(?:AI\s*)?(\d+|Threadripper)", RegexOptions.IgnoreCase)).Success)
        CpuSeries = "RYZEN " + cm.Groups[1].Value.ToUpperInvariant();
      else if (nm.IndexOf("Xeon", StringComparison.OrdinalIgnoreCase) >= 0) CpuSeries = "XEON";
      else if (nm.IndexOf("Celeron", StringComparison.OrdinalIgnoreCase) >= 0) CpuSeries = "CELERON";
      else if (nm.IndexOf("Pentium", StringComparison.OrdinalIgnoreCase) >= 0) CpuSeries = "PENTIUM";
      else if (nm.IndexOf("Athlon", StringComparison.OrdinalIgnoreCase) >= 0) CpuSeries = "ATHLON";
      else if (nm.IndexOf("Snapdragon", StringComparison.OrdinalIgnoreCase) >= 0) CpuSeries = "SNAPDRAGON";
      else if (Regex.IsMatch(nm, @"Intel.*\bN\d{2,3}\b")) CpuSeries = "INTEL N";   // Alder Lake-N / Twin Lake thin-and-lights
      // A null CpuVendor falls through to "CPU", and an unrecognised vendor keeps its own text.
      CpuBrand = CpuVendor == "Intel" ? "intel" : CpuVendor == "AMD" ? "AMD" : CpuVendor == "Qualcomm" ? "Qualcomm" : CpuVendor ?? "CPU";

      // Real per-core counts (hybrid chips often report a different thread count).
      var topo = Native.Topology();
      // The native topology replaces the WMI core count when it reports any cores. Threads keeps
      // the larger of the two counts.
      if (topo.Cores > 0) {
        Cores = topo.Cores; Threads = Math.Max(Threads, topo.Threads);
      }
      // With more than one efficiency class, cores in the highest class count as P-cores and the
      // rest as E-cores. Example: classes {1: 8 cores, 0: 16 cores} with Cores 24 give PCores 8
      // and ECores 16. On non-hybrid chips both stay 0.
      if (topo.CoresByEfficiencyClass.Count > 1) {
        int hi = topo.CoresByEfficiencyClass.Keys.Max();
        PCores = topo.CoresByEfficiencyClass[hi]; ECores = Cores - PCores;
      }
      Caches.AddRange(topo.Caches);

      // Security-patch ("microcode") revision the BIOS loaded at boot - how a BIOS
      // update actually shows up, because the CPU model number never changes.
      Microcode = MicrocodeRevision();

      // Real instruction-set support, asked per-bit of the processor feature bitmask -
      // the same call software uses before relying on an instruction.
      AddFlag(Features, 3,  "MMX", "MMX: the original 1997 multimedia instructions. Every x64 processor has them.");
      // Each number is a Windows PF_* processor-feature constant passed to
      // IsProcessorFeaturePresent. The list order is the order shown.
      AddFlag(Features, 6,  "SSE", "SSE: 128-bit math instructions for floating-point (decimal) numbers.");
      AddFlag(Features, 10, "SSE2", "SSE2: required by every 64-bit version of Windows.");
      AddFlag(Features, 13, "SSE3", "SSE3: more 128-bit instructions (2004 onward).");
      AddFlag(Features, 36, "SSSE3", "Supplemental SSE3 (2006 onward).");
      AddFlag(Features, 37, "SSE4.1", "SSE4.1 (2008 onward). Needed by some newer games and programs.");
      AddFlag(Features, 38, "SSE4.2", "SSE4.2 (2008 onward). Windows 11 24H2 refuses to run on processors without SSE4.2 and POPCNT.");
      AddFlag(Features, 39, "AVX", "AVX: 256-bit math instructions (2011 onward). Used by video encoders, photo editors and some games.");
      AddFlag(Features, 40, "AVX2", "AVX2 (2013 onward). Many newer programs - including some AI tools - need it.");
      AddFlag(Features, 41, "AVX-512", "AVX-512: 512-bit math instructions. Intel turned them off on its hybrid (P-core / E-core) desktop and laptop chips; AMD Ryzen 7000 and later have them.");
      AddFlag(Features, 28, "RDRAND", "RDRAND: hardware random-number generator, used by encryption.");
      AddFlag(Features, 32, "RDTSCP", "RDTSCP: precise timing instruction.");
      AddFlag(Features, 17, "XSAVE", "XSAVE: lets Windows save and restore the AVX registers when switching programs.");
      AddFlag(Features, 12, "NX / DEP", "No-execute / Data Execution Prevention: stops code from running out of data memory - a basic malware defense. Should always be on.");
      AddFlag(Features, 21, "VT on", "Hardware virtualization (Intel VT-x / AMD-V) is switched on in the BIOS - needed for Hyper-V, WSL2, Windows Sandbox and memory integrity.");
      AddFlag(Features, 20, "SLAT", "Second Level Address Translation (Intel EPT / AMD RVI): needed by Hyper-V and WSL2.");
      AddFlag(Features, 9,  "PAE", "Physical Address Extension (always on for 64-bit Windows).");
    }
    /// <summary>
    /// A failing native call counts as "not supported" rather than aborting the CPU reader. The tip
    /// always ends with a sentence matching the result.
    /// </summary>
    static void AddFlag(List<OvFlag> l, int pf, string name, string tip) {
      bool has = false;
      try { has = Native.IsProcessorFeaturePresent(pf); } catch { }
      l.Add(new OvFlag(name, has, tip + "\n\n" + (has ? "Supported by this processor."
            : "Windows reports it as not available. (Windows versions before 10 version 2004 can't check SSSE3 and newer, so on those this may be wrong.)")));
    }

    /// <summary>
    /// Returns null when the key or value is missing, or when the value is shorter than 8 bytes.
    /// </summary>
    static string MicrocodeRevision() {
      // Registry value is REG_BINARY: bytes 4-7 are the patch level.
      try {
        using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
          var b = k == null ? null : k.GetValue("Update Revision") as byte[];
          if (b == null || b.Length < 8) return null;
          // The eight bytes are read as one little-endian long. Example: a revision held in bytes
          // 4-7 as 0x2C gives v >> 32 = 0x2C and "0x2C". If bytes 4-7 are all zero, the low half
          // is used as the whole value instead.
          long v = BitConverter.ToInt64(b, 0); long shifted = v >> 32;
          long rev = shifted != 0 ? shifted : v;   // whichever end holds the actual revision
          return "0x" + rev.ToString("X");
        }
      } catch { return null; }
    }

    /// <summary>
    /// All three outputs are -1 whenever the method returns false, so callers must check the result
    /// before using them.
    /// </summary>
    static bool ParseFms(string desc, out int fam, out int mod, out int st) {
      fam = mod = st = -1;
      if (string.IsNullOrEmpty(desc)) return false;
      // The match is case-sensitive and needs all three words in this order. A Description missing
      // any part yields false.
      Match m = Regex.Match(desc, @"Family\s+(\d+)\s+Model\s+(\d+)\s+Stepping\s+(\d+)");
      if (!m.Success) return false;
      fam = int.Parse(m.Groups[1].Value); mod = int.Parse(m.Groups[2].Value); st = int.Parse(m.Groups[3].Value);
      return true;
    }

    // Architecture codenames from CPUID family/model.
    static string CodenameFor(string vendor, int fam, int mod, string name) {
      // Only family 6 is mapped for this vendor, and unknown models fall out of the switch to the
      // null return.
      if (vendor == "Intel" && fam == 6) switch (mod) {
        case 60: case 63: case 69: case 70: return "Haswell";
        case 61: case 71: case 79: case 86: return "Broadwell";
        case 78: case 85: case 94: return "Skylake";
        case 158: case 142: return "Kaby Lake / Coffee Lake";
        case 165: case 166: return "Comet Lake";
        case 125: case 126: return "Ice Lake";
        case 167: return "Rocket Lake";
        case 140: case 141: return "Tiger Lake";
        case 151: case 154: return "Alder Lake";
        case 190: return "Alder Lake-N";
        // Example: a name containing "i7-14700" matches the i\d-14\d pattern and gives "Raptor
        // Lake Refresh"; any other name with these models gives plain "Raptor Lake".
        case 191: case 183: case 186: return Regex.IsMatch(name ?? "", @"i\d-14\d") ? "Raptor Lake Refresh" : "Raptor Lake";
        case 170: case 172: return "Meteor Lake";
        case 189: return "Lunar Lake";
        case 197: case 198: return "Arrow Lake";
        case 150: case 156: return "Jasper Lake / Elkhart Lake";
        case 122: return "Gemini Lake";
      }
      if (vendor == "AMD") {
        if (fam == 23) return mod >= 48 ? "Zen 2" : "Zen / Zen+";
        // Example: model 97 lies in 96-127, so it gives "Zen 4"; model 33 matches no range and
        // gives "Zen 3".
        if (fam == 25) return (mod >= 16 && mod < 32) || (mod >= 96 && mod < 128) || mod >= 160 ? "Zen 4" : "Zen 3";
        if (fam == 26) return "Zen 5";
      }
      return null;
    }

    void ReadBoard() {
      var cs = Wmi.First("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem");
      var csp = Wmi.First("SELECT Version FROM Win32_ComputerSystemProduct");
      if (cs != null) {
        Make = Fmt.Clean(Wmi.S(cs, "Manufacturer"));
        Model = Fmt.Clean(Wmi.S(cs, "Model"));
        string ver = csp == null ? null : Fmt.Clean(Wmi.S(csp, "Version"));
        // For makers matching this prefix, the product Version is put first with the model in
        // parentheses. Example: Version "X1" and Model "21CB" give "X1  (21CB)".
        if (Make != null && Make.StartsWith("LENOVO", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(ver)) Model = ver + "  (" + Model + ")";
        // Only a true value sets the flag; a null or false reading leaves it false.
        Hypervisor = Wmi.B(cs, "HypervisorPresent") == true;
      }
      var bb = Wmi.First("SELECT Manufacturer, Product FROM Win32_BaseBoard");
      // Missing parts become empty strings and the join is trimmed, so a board with neither field
      // gives "".
      if (bb != null) Board = ((Fmt.Clean(Wmi.S(bb, "Manufacturer")) ?? "") + " " + (Fmt.Clean(Wmi.S(bb, "Product")) ?? "")).Trim();
      var bios = Wmi.First("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
      if (bios != null) {
        Bios = Wmi.S(bios, "SMBIOSBIOSVersion");
        var d = Wmi.Date(bios, "ReleaseDate");
        if (d != null) BiosDate = Fmt.DateOnly(d);
      }
      Firmware = Native.FirmwareType();
      SecureBoot = Collect.SecureBoot();
      // Only the TPM lookup is guarded here, so a throw from the other firmware calls above still
      // ends the whole reader via Try, including the chipset lookup.
      try { Tpm = Collect.Tpm(); } catch { }
      Chipset = ChipsetName();
    }

    // The chipset name is taken from the LPC/eSPI bridge device: its name starts with
    // the chipset's own name.
    static string ChipsetName() {
      // The first device whose name fits the pattern decides the result, and later devices are not
      // examined.
      foreach (var d in Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%LPC%' OR Name LIKE '%eSPI%'")) {
        string nm = (Wmi.S(d, "Name") ?? "").Replace("(R)", "").Replace("(TM)", "");
        // The lazy group stops at the first whitespace before an optional "Chipset" and then LPC
        // or eSPI. Example: "Intel(R) Z690 Chipset LPC/eSPI Controller", once "(R)" is removed,
        // gives "Intel Z690".
        Match m = Regex.Match(nm, @"^(.*?)\s+(?:Chipset\s+)?(?:LPC|eSPI)");
        if (m.Success && m.Groups[1].Value.Trim().Length > 0) {
          string name = Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim();
          if (name.StartsWith("AMD")) return null;   // AMD's generic names, which never name a real chipset
          return name;
        }
      }
      return null;
    }

    void ReadMemory() {
      var ms = Native.Memory();
      // The OS-visible total is a fallback. When the installed-memory figure is available, it
      // replaces it after converting kilobytes to bytes, e.g. 16777216 KB gives 17179869184 bytes.
      MemTotal = (long)ms.ullTotalPhys;
      ulong installedKb = Native.InstalledMemoryKb();
      if (installedKb > 0) MemTotal = (long)installedKb * 1024;
      // Use=3 selects the array that holds system memory. With no such array, MemSlots is 0.
      var arr = Wmi.First("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use=3");
      MemSlots = arr == null ? 0 : (int)Wmi.L(arr, "MemoryDevices");
      var sticks = Wmi.Query("SELECT * FROM Win32_PhysicalMemory");
      foreach (var d in sticks) {
        var dimm = new OvDimm {
          Slot = Fmt.Clean(Wmi.S(d, "DeviceLocator")) ?? Fmt.Clean(Wmi.S(d, "BankLabel")),
          Bytes = Wmi.L(d, "Capacity"), Speed = (int)Wmi.L(d, "Speed"), Configured = (int)Wmi.L(d, "ConfiguredClockSpeed"),
          Type = Collect.MemTypeName(Wmi.L(d, "SMBIOSMemoryType"), Wmi.L(d, "MemoryType")),
          Form = Collect.FormFactorName(Wmi.L(d, "FormFactor")),
          Maker = Collect.MemMakerName(Fmt.Clean(Wmi.S(d, "Manufacturer"))),
          Part = Fmt.Clean(Wmi.S(d, "PartNumber"))
        };
        long mv = Wmi.L(d, "ConfiguredVoltage");
        // ConfiguredVoltage is in millivolts, so 1200 becomes "1.20 V". A zero or missing value
        // leaves Voltage null.
        if (mv > 0) dimm.Voltage = (mv / 1000.0).ToString("0.00") + " V";
        Dimms.Add(dimm);
      }
      // The overall memory type is taken from the first module only, and channels are only guessed
      // when at least one module was listed.
      if (Dimms.Count > 0) { MemType = Dimms[0].Type; MemChannels = Collect.ChannelGuessText(sticks); }
    }

    void ReadGpus() {
      var vram = Collect.VramByName();
      foreach (var d in Wmi.Query("SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, PNPDeviceID FROM Win32_VideoController")) {
        string nm = Fmt.Clean(Wmi.S(d, "Name"));
        // Adapters with no usable name are skipped, so they never reach the list or the sort.
        if (string.IsNullOrEmpty(nm)) continue;
        var g = new OvGpu { Name = nm, Driver = Wmi.S(d, "DriverVersion") };
        var dd = Wmi.Date(d, "DriverDate");
        if (dd != null) g.DriverDate = Fmt.DateOnly(dd);
        long hw = Wmi.L(d, "CurrentHorizontalResolution");
        if (hw > 0) g.Mode = hw + " x " + Wmi.L(d, "CurrentVerticalResolution") + " @ " + Wmi.L(d, "CurrentRefreshRate") + " Hz";
        // A size found by exact name in the VramByName map wins. Otherwise AdapterRAM is read as
        // an unsigned 32-bit value.
        long v; g.Vram = vram.TryGetValue(nm, out v) ? v : (uint)Wmi.L(d, "AdapterRAM");
        string a = (Wmi.S(d, "AdapterCompatibility") ?? "") + " " + nm;
        // The vendor text combines AdapterCompatibility with the name, and the tests run in order,
        // so a name mentioning two vendors takes the earlier one.
        g.Vendor = a.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 ? "NVIDIA"
                 : a.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel"
                 : a.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("Advanced Micro", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD"
                 : a.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0 ? "Qualcomm" : "Other";
        // Intel, AMD and Qualcomm graphics count as integrated, except Intel Arc and
        // AMD's discrete Radeon / Pro / FirePro / Instinct cards.
        g.Integrated = (g.Vendor == "Intel" && Regex.IsMatch(nm, @"Arc\S*\s*(\(TM\)\s*)?[AB]\d{3}")) ? false
                     : (g.Vendor == "AMD" && Regex.IsMatch(nm, @"\bRX\s?\d|\bPro\s+W\d|FirePro|Instinct")) ? false
                     : (g.Vendor == "Intel" || g.Vendor == "AMD" || g.Vendor == "Qualcomm");
        // Software/virtual adapters aren't hardware.
        if (nm.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0
            || nm.IndexOf("Remote Display", StringComparison.OrdinalIgnoreCase) >= 0
            || nm.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0) { g.Vendor = "Other"; g.Integrated = true; }
        // Display-only adapters detected above stay in the list, but as "Other" and integrated, so
        // the sort moves them to the end.
        Gpus.Add(g);
      }
      // Discrete adapters come first. OrderBy is stable, so adapters within each group keep their
      // WMI order.
      Gpus = Gpus.OrderBy(x => x.Integrated ? 1 : 0).ToList();
    }

    void ReadDrives() {
      // This query uses the Storage WMI namespace, not the default one.
      foreach (var d in Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, Size, MediaType, BusType, HealthStatus, SpindleSpeed, DeviceId FROM MSFT_PhysicalDisk")) {
        long bus = Wmi.L(d, "BusType"), media = Wmi.L(d, "MediaType");
        // Bus type is checked before media type, so an NVMe or USB drive gets its label whatever
        // MediaType says, and an unrecognised combination gives "".
        Drives.Add(new OvDrive { Model = Fmt.Clean(Wmi.S(d, "FriendlyName")), Bytes = Wmi.L(d, "Size"), Bus = Collect.BusType(bus), Media = bus == 17 ? "NVMe SSD" : bus == 7 ? "USB" : media == 4 ? "SSD" : media == 3 ? "Hard drive" : "", Health = (int)Wmi.L(d, "HealthStatus") });
      }
      // Sorted by model name with the default string comparer, so drives with a null model come
      // first.
      Drives = Drives.OrderBy(d => d.Model).ToList();
    }

    void ReadWindows() {
      var os = Wmi.First("SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem");
      const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
      string disp = Reg.LM(key, "DisplayVersion") ?? Reg.LM(key, "ReleaseId");
      object ubr = Reg.Get(RegistryHive.LocalMachine, key, "UBR");
      // Example: Caption "Microsoft Windows X", DisplayVersion "D", build "1000", UBR 5 and arch
      // "64-bit" give "Windows X D  (build 1000.5, 64-bit)". The OS string stays null if the WMI
      // query returned nothing.
      if (os != null) Os = (Fmt.Clean(Wmi.S(os, "Caption")) ?? "Windows").Replace("Microsoft ", "") + (disp != null ? " " + disp : "") + "  (build " + Wmi.S(os, "BuildNumber") + (ubr != null ? "." + ubr : "") + ", " + (Wmi.S(os, "OSArchitecture") ?? "") + ")";

      bool uefi = Native.FirmwareType() == "UEFI";
      OsFlags.Add(new OvFlag("UEFI boot", uefi, uefi ? "The PC starts in modern UEFI mode (required for Secure Boot and Windows 11)." : "The PC starts in old Legacy BIOS (CSM) mode - Windows 11 and Secure Boot need UEFI."));
      string sb = Collect.SecureBoot();
      // Has is true only for the exact text "On"; any other reported state shows as off, with that
      // state quoted in the tip.
      OsFlags.Add(new OvFlag("Secure Boot", sb == "On", "Secure Boot: " + sb + ". It stops boot-level malware (bootkits) by only starting signed boot software. Required for Windows 11."));
      string tpm = null; try { tpm = Collect.Tpm(); } catch { }
      // The TPM counts as present when a description came back without "disabled". With no
      // description, the tip depends on whether the process runs elevated.
      var tpmFlag = new OvFlag("TPM", tpm != null && !tpm.Contains("disabled"), tpm != null ? "TPM " + tpm + ". The security chip that holds BitLocker and Windows Hello keys. Windows 11 needs TPM 2.0." : Native.IsAdmin ? "No TPM found (or it is switched off in the BIOS). Windows 11 needs TPM 2.0." : "Windows only shows the TPM to programs running as administrator - restart MelriVan as administrator to check it.");
      if (tpm == null && !Native.IsAdmin) tpmFlag.Known = false;   // not a confident "missing" - just didn't say
      OsFlags.Add(tpmFlag);
      bool vbs = false, hvci = false;
      try {
        var dg = Wmi.First(@"root\Microsoft\Windows\DeviceGuard", "SELECT * FROM Win32_DeviceGuard");
        if (dg != null) {
          // In Win32_DeviceGuard, a status of 2 means virtualization-based security is running,
          // not merely configured.
          vbs = Wmi.L(dg, "VirtualizationBasedSecurityStatus") == 2;
          var svc = Wmi.Get(dg, "SecurityServicesRunning") as uint[];
          // The value 2 in SecurityServicesRunning marks hypervisor-enforced code integrity as
          // running. A missing or differently typed array leaves hvci false.
          hvci = svc != null && svc.Contains(2u);
        }
      } catch { }
      OsFlags.Add(new OvFlag("VBS", vbs, "Virtualization-based security: Windows runs its most sensitive parts in a protected area, using the hypervisor."));
      OsFlags.Add(new OvFlag("HVCI", hvci, "Memory integrity (hypervisor-protected code integrity): stops malicious or vulnerable drivers from loading. On by default on new Windows 11 PCs; some old drivers block it."));
      // Reads the field ReadBoard filled, so it shows false if ReadBoard failed or has not yet
      // run.
      OsFlags.Add(new OvFlag("Hypervisor", Hypervisor, Hypervisor ? "Windows is running on the Hyper-V hypervisor (because of Hyper-V, WSL2, memory integrity or Credential Guard). Benchmarks and some hardware readings can be slightly lower." : "No hypervisor is running."));
    }
  }
  // One physical core: the logical processors that share it (hyper-threading), and
  // whether it's a Performance core or an Efficiency core on a hybrid chip.
  public class CoreInfo {
    /// <summary>
    /// Label, Performance and Hybrid are set by CoreLayout.Label after all cores have been
    /// collected.
    /// </summary>
    public string Label; public bool Performance, Hybrid; public double PeakMhz;
    public List<string> Threads = new List<string>();       // "group,bit" pairs that share this PHYSICAL core
    public double Load = double.NaN;                        // live, per-thread load
    public double Mhz = double.NaN;                         // live current clock
  }

  public static class CoreLayout {
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint returnedLength);

    /// <summary>
    /// Relationship 0 asks Windows for one record per physical core. The first call, with no
    /// buffer, only reports the needed length, and a length of 0 returns an empty list.
    /// </summary>
    public static List<CoreInfo> Read() {
      var list = new List<CoreInfo>(); var effs = new List<int>();
      try {
        uint len = 0; GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref len);
        if (len == 0) return list;
        IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len);
        try {
          if (!GetLogicalProcessorInformationEx(0, buf, ref len)) return list;
          int offset = 0;
          // Records have variable length, so the walk advances by each record's own Size. A zero
          // or negative size stops the walk so it cannot loop forever.
          while (offset < len) {
            IntPtr cur = IntPtr.Add(buf, offset);
            int size = System.Runtime.InteropServices.Marshal.ReadInt32(cur, 4);
            if (size <= 0) break;
            // Offset 9 holds the core's efficiency class, offset 30 the group count, and offset 32
            // the start of the group-affinity array.
            int eff = System.Runtime.InteropServices.Marshal.ReadByte(cur, 9);
            int groupCount = System.Runtime.InteropServices.Marshal.ReadInt16(cur, 30);
            // Each affinity entry is a pointer-sized mask followed by a 2-byte group number and
            // reserved words, giving a stride of pointer size plus 8.
            int ptr = System.IntPtr.Size; int stride = ptr + 8;
            var ci = new CoreInfo();
            // At least one mask is read even when the group count reads as 0.
            for (int g = 0; g < Math.Max(1, groupCount); g++) {
              long mask = ptr == 8 ? System.Runtime.InteropServices.Marshal.ReadInt64(cur, 32 + g * stride)
                                   : (long)(uint)System.Runtime.InteropServices.Marshal.ReadInt32(cur, 32 + g * stride);
              int groupNo = System.Runtime.InteropServices.Marshal.ReadInt16(cur, 32 + ptr + g * stride);
              // Each set bit becomes a "group,bit" thread entry. Example: mask 0b11 in group 0
              // adds "0,0" and "0,1".
              for (int b = 0; b < ptr * 8; b++) if ((mask & (1L << b)) != 0) ci.Threads.Add(groupNo + "," + b);
            }
            // Cores and their efficiency classes are added together, keeping both lists the same
            // length as Label requires.
            list.Add(ci); effs.Add(eff);
            offset += size;
          }
        } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
      } catch { }
      // Runs even after a failure, labelling whatever records were read before it.
      Label(list, effs);
      return list;
    }

    // Labels each core and decides which cores count as "Performance".
    public static void Label(List<CoreInfo> list, List<int> effs) {
      // Callers must pass one efficiency value per core, in the same order as the list.
      bool hybrid = effs.Distinct().Count() > 1;
      int top = effs.Count > 0 ? effs.Max() : 0;
      for (int i = 0; i < list.Count; i++) {
        list[i].Hybrid = hybrid;
        // Example: classes [1,1,0,0] make the chip hybrid with top class 1, giving labels P0, P1,
        // E2, E3. Classes [0,0] give "Core 0" and "Core 1", all counted as Performance.
        list[i].Performance = !hybrid || effs[i] == top;
        list[i].Label = (hybrid ? (list[i].Performance ? "P" : "E") : "Core ") + i;
      }
    }
  }
}
