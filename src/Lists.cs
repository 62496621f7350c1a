/*
 * Defines the catalogue of pages the program offers. Each entry pairs a key, title, category and
 * description with either a Build delegate that produces the page's rows or, for the interactive
 * tool pages, a PageKind and no delegate. The entries are written grouped by category: blank for
 * the summary, then Hardware, Software, Diagnostics and Tools. Find maps a key back to its entry
 * and falls back to the first entry, so an unknown key still yields a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVan
{
/// <summary>
/// Describes one page. The constructor fills the text fields and Build, while Kind and Slow keep
/// their defaults unless set with an object initializer, as the slow and tool entries in Pages.All
/// do.
/// </summary>
public class PageDef
{
    /// <summary>
    /// Key is what Find matches, exactly and case-sensitively. Category is empty only for the
    /// summary entry. Tip holds a plain-language description of what the page contains.
    /// </summary>
    public string Key, Title, Category, Tip;
    /// <summary>
    /// Only the four tool entries set this; every other entry keeps the enum's default value.
    /// </summary>
    public PageKind Kind;
    /// <summary>
    /// Produces the page's rows when invoked. It is null for the entries whose Kind is set, so
    /// invoking it on those without a null check would throw a NullReferenceException.
    /// </summary>
    public Func<RowList> Build;
    /// <summary>
    /// Set on four entries: drivers, available updates, changes since last visit, and event log
    /// problems.
    /// </summary>
    public bool Slow;
    /// <summary>
    /// The parameters run key, title, category, builder, tip. The tip comes last, after the
    /// delegate, and every entry below follows that order.
    /// </summary>
    public PageDef(string key, string title, string cat, Func<RowList> build, string tip)
    { Key = key; Title = title; Category = cat; Build = build; Tip = tip; }
}

public static class Pages
{
    /// <summary>
    /// Built once by the static initializer, so every Build method group is bound when Pages is
    /// first used. Whatever sits first here is also what Find returns for unknown keys, currently
    /// the summary page.
    /// </summary>
    public static readonly List<PageDef> All = new List<PageDef>
    {
        new PageDef("summary", "Summary", "", Collect.Summary,
            "Your dashboard: cards for the processor, memory, drives, graphics, network, security and more, with anything that needs attention in yellow or red. Drag cards to rearrange them."),
        new PageDef("computer", "Computer / BIOS", "Hardware", Collect.Computer,
            "Make, model, serial number (service tag), BIOS version and date, firmware mode (UEFI or Legacy), Secure Boot, and whether the PC is joined to a domain."),
        new PageDef("motherboard", "Motherboard", "Hardware", Collect.Motherboard,
            "Motherboard maker and model, chipset devices, memory slots, expansion slots and port connectors reported by the board's firmware."),
        new PageDef("cpu", "Processor (CPU)", "Hardware", Collect.Cpu,
            "Processor model, cores and threads (including Performance/Efficient core split), clock speeds, cache sizes, virtualization support and instruction sets."),
        new PageDef("memory", "Memory (RAM)", "Hardware", Collect.Memory,
            "How much memory is installed and in use, plus details for every memory stick: size, speed, type (DDR4/DDR5), maker, part number and which slot it's in."),
        new PageDef("graphics", "Graphics & Monitors", "Hardware", Collect.Graphics,
            "Graphics cards with video memory and driver version, and every connected monitor with its model, serial number, screen size and connection type (HDMI, DisplayPort...)."),
        new PageDef("storage", "Storage", "Hardware", Collect.Storage,
            "Every drive (SSD, hard drive, NVMe, USB) with capacity, serial, firmware, health, temperature, wear and power-on hours, plus every drive letter with free space and BitLocker status."),
        new PageDef("network", "Network", "Hardware", Collect.Network,
            "Network adapters with MAC address, IP address, gateway, DNS, DHCP lease, link speed, and for Wi-Fi the network name, access point MAC and signal strength."),
        new PageDef("audio", "Audio & Input", "Hardware", Collect.Audio, "Sound devices, keyboards and mice."),
        new PageDef("usb", "USB Devices", "Hardware", Collect.Usb,
            "USB controllers and everything currently plugged in by USB, with vendor and product IDs for identifying unknown devices."),
        new PageDef("printers", "Printers", "Hardware", Collect.Printers,
            "Installed printers with driver, port, default printer, sharing and offline status, what was printed last (document, printer, who and when), recent print jobs, and anything stuck in the print queue."),
        new PageDef("battery", "Battery", "Hardware", Collect.Battery,
            "Laptop battery charge, health (how much capacity is left compared to new), wear, and charge cycles."),
        new PageDef("problems", "Device Problems", "Hardware", Collect.DeviceProblems,
            "Any device Device Manager shows with a yellow or red warning, with the error code explained in plain English."),
        new PageDef("drivers", "Drivers", "Hardware", Collect.Drivers,
            "Every device driver with version, date and publisher, grouped by device type. Takes a few seconds to load."){ Slow = true },

        new PageDef("os", "Operating System", "Software", Collect.OperatingSystem,
            "Windows edition, version and exact build, install date, uptime, activation status, product key and Windows 11 readiness check."),
        new PageDef("activation", "Activation & Licenses", "Software", Collect.Activation,
            "Whether Windows and Microsoft Office are activated, how they're licensed (OEM, retail, volume/KMS, Microsoft 365 subscription), product keys, grace periods and activation errors explained."),
        new PageDef("users", "Users & Sign-ins", "Software", Accounts.Page,
            "Every user account on this PC - local, domain and Microsoft 365 / Entra ID - with whether it's an administrator, when it last signed in, when it was created, password age and failed sign-in attempts."),
        new PageDef("win11", "Windows 11 Readiness", "Software", Win11.Page,
            "Checks this PC against every Windows 11 requirement - supported processor, TPM 2.0, Secure Boot, UEFI, memory, storage, graphics and display - with a clear yes/no verdict and how to fix what fails."),
        new PageDef("security", "Security", "Software", Collect.Security,
            "Antivirus and firewall status, Defender definitions age, UAC, Secure Boot, TPM, BitLocker, memory integrity, Remote Desktop, local user accounts and who's an administrator."),
        new PageDef("software", "Installed Programs", "Software", Collect.Software,
            "Every installed program with version, publisher, install date and size. Hover a program for its install folder."),
        new PageDef("updates", "Windows Updates", "Software", Collect.Updates,
            "Installed Windows updates (newest first) and how long ago the last one was installed."),
        new PageDef("safeguards", "FTC Safeguards Check", "Software", Safeguards.Page,
            "Checks this PC against the technical requirements of the FTC Safeguards Rule (which applies to car dealers and other businesses that arrange financing): encryption, access controls, passwords, screen lock, patching, antivirus, firewall, logging - with a printable report for the dealership's compliance file."),
        new PageDef("swupdates", "Updates Available", "Software", SoftwareUpdates.Page,
            "Updates waiting to be installed: Windows updates Windows Update has found, plus Microsoft Store apps and programs with newer versions (via winget). Links open the Store and Windows Update to install them."){ Slow = true },
        new PageDef("startup", "Startup Programs", "Software", Collect.Startup,
            "Programs that start automatically when someone signs in - the usual suspects when a PC boots slowly."),
        new PageDef("services", "Services", "Software", Collect.Services,
            "Every Windows service with its state and startup type. Automatic services that aren't running are listed first."),
        new PageDef("processes", "Processes", "Software", Collect.Processes,
            "Programs running right now, sorted by how much memory they use."),
        new PageDef("shares", "Shares & Mapped Drives", "Software", ShareSecurity.Page,
            "Security review of this PC's file sharing: who can reach each shared folder and what they can do, SMB version and settings, anonymous access, firewall, who's connected now, and mapped drives (SMB version, encryption, saved passwords) - with fixes for every problem found."),
        new PageDef("env", "Environment Variables", "Software", Collect.EnvironmentVars,
            "System and user environment variables (PATH, TEMP, etc.)."),
        new PageDef("changes", "Changes Since Last Visit", "Diagnostics", Snapshot.Page,
            "Everything that changed on this PC since MelriVan last ran here: programs installed or removed, new administrators, startup items, scheduled tasks, services, drivers, hardware, network and security settings. MelriVan saves a snapshot every time it runs."){ Slow = true },

        new PageDef("events", "Event Log Problems", "Diagnostics", EventScan.Page,
            "Scans the Windows event logs for blue screens, sudden shutdowns, hardware and disk errors, driver crashes, failed updates, program crashes, malware detections and failed sign-ins - each explained in plain English with what to do. Double-click any problem to see the actual events."){ Slow = true },

        new PageDef("sensors", "Live Sensors", "Tools", null,
            "Live graphs of processor, memory, disk, network and graphics usage, plus temperatures, fan speeds and battery - updating continuously."){ Kind = PageKind.Sensors },
        new PageDef("bench", "Benchmarks", "Tools", null,
            "Speed tests for the processor, memory and drives, with results saved so you can compare machines."){ Kind = PageKind.Benchmark },
        new PageDef("memtest", "Memory Test", "Tools", null,
            "Tests the computer's memory (RAM) for faults: writes test patterns into the free memory and reads them back - any bit that changes is an error. Also starts Windows Memory Diagnostic for a full test at restart and shows its last result."){ Kind = PageKind.MemTest },
        new PageDef("speedtest", "Network Speed Test", "Tools", null,
            "Tests the network and internet: ping, jitter and packet loss to the router, DNS and internet servers, DNS speed, download and upload speed - with a plain-English diagnosis of where any problem is."){ Kind = PageKind.SpeedTest },
    };

    /// <summary>
    /// A linear search over All; if two entries share a key, the earlier one wins.
    /// </summary>
    public static PageDef Find(string key)
    {
        // A null, empty or unknown key returns All[0], so callers never receive null; an empty All
        // would throw here instead. Find("cpu") returns the processor entry, while Find("CPU")
        // falls back to the summary, because == on strings is ordinal.
        return All.FirstOrDefault(p => p.Key == key) ?? All[0];
    }
}
}
