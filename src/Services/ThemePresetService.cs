/*
 * Switches the WPF app's colour theme at runtime by writing solid-colour brushes into
 * Application.Current.Resources under fixed keys, so it needs a running Application. A static
 * table of presets holds hex colour strings. Get picks one preset by key, and Apply maps that
 * preset's fields onto the resource keys. Some fields feed several keys, and a few text brushes
 * use fixed colours that are the same for every preset. Lighten derives a brighter shade from a
 * preset colour instead of storing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NorvoNia.IrcClient.Services;

/// <summary>
/// The class keeps no state of its own: the preset table is fixed, and the only thing that changes
/// is the application's resource dictionary.
/// </summary>
public static class ThemePresetService
{
    /// <summary>
    /// The key comparison ignores case, so "Ocean" finds the "ocean" row. A null or unknown key
    /// falls back to Presets[0], the "radio-red" row, so callers always get a preset and never
    /// null.
    /// </summary>
    public static ThemePreset Get(string key) => Presets.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Presets[0];
    /// <summary>
    /// Each call stores new brush objects under the keys rather than changing the existing brushes.
    /// In WPF, only DynamicResource lookups of these keys see the new colours.
    /// </summary>
    public static void Apply(string key)
    {
        var p = Get(key);
        // Several keys share one field. For example, PanelDarkBrush here and DarkListBrush below
        // both take AppBackground.
        Set("AccentBrush", p.Accent); Set("AppBackgroundBrush", p.AppBackground); Set("AppChromeBrush", p.AppChrome); Set("PanelBrush", p.Panel);
        Set("PanelAltBrush", p.PanelAlt); Set("PanelDarkBrush", p.AppBackground); Set("PanelDeepBrush", p.Panel); Set("PanelHeaderBrush", p.PanelAlt);
        Set("PanelCardBrush", p.Panel); Set("SidebarBrush", p.Sidebar); Set("BorderBrush", p.Border); Set("BorderAccentBrush", p.Border);
        // CyanBrightBrush is derived from the preset's Cyan at 20% lightening. TextBrush and
        // TextSecondaryBrush are literals, so they look the same under every preset.
        Set("CyanBrush", p.Cyan); Set("CyanBrightBrush", Lighten(p.Cyan, .20)); Set("TextBrush", "#F5F7F8"); Set("TextSecondaryBrush", "#B9CFD6");
        Set("MutedBrush", p.Muted); Set("LightSurfaceBrush", p.LightSurface); Set("LightPanelBrush", p.LightPanel); Set("LightBorderBrush", p.LightBorder);
        Set("LightTextBrush", p.LightText); Set("SubtleTextBrush", p.Muted); Set("DarkListBrush", p.AppBackground); Set("DarkHeaderBrush", p.Panel);
        Set("DarkHeaderAltBrush", p.PanelAlt); Set("DarkAltRowBrush", p.Sidebar); Set("DarkGridBrush", p.Border); Set("SecondaryCyanBrush", p.Cyan);
        // StrongLightTextBrush is also a literal and does not follow the preset.
        Set("FocusCyanBrush", p.Cyan); Set("LightSecondaryTextBrush", p.LightText); Set("StrongLightTextBrush", "#111111");
        Set("ChatSurfaceBrush", p.ChatSurface); Set("ChatToolbarBrush", p.ChatToolbar); Set("ChatBorderBrush", p.ChatBorder);
        Set("ChatTimestampBrush", p.ChatTimestamp); Set("ChatSystemBrush", p.ChatSystem); Set("ChatActionBrush", p.ChatAction);
        Set("ChatActionHoverBrush", p.ChatActionHover); Set("ChatReactionBadgeBrush", p.ChatReactionBadge);
    }
    /// <summary>
    /// P is a positional shorthand for the ThemePreset constructor. Every row in the table below
    /// must list its 23 strings in exactly this parameter order. Shifting one value moves every
    /// later colour onto the wrong field.
    /// </summary>
    private static ThemePreset P(string key,string name,string accent,string appBackground,string appChrome,string panel,string panelAlt,string sidebar,string border,string cyan,string lightSurface,string lightPanel,string lightBorder,string lightText,string muted,string chatSurface,string chatToolbar,string chatBorder,string chatTimestamp,string chatSystem,string chatAction,string chatActionHover,string chatReactionBadge)
        => new(key,name,accent,appBackground,appChrome,panel,panelAlt,sidebar,border,cyan,lightSurface,lightPanel,lightBorder,lightText,muted,chatSurface,chatToolbar,chatBorder,chatTimestamp,chatSystem,chatAction,chatActionHover,chatReactionBadge);
    /// <summary>
    /// Set builds one brush per call. If Parse throws on a malformed colour string, Apply stops
    /// partway, and the keys set before that point keep their new colours.
    /// </summary>
    private static void Set(string key, string color) => Application.Current.Resources[key] = new SolidColorBrush(Parse(color));
    /// <summary>
    /// ColorConverter accepts strings such as "#RRGGBB". A string it cannot read throws instead of
    /// returning a default colour.
    /// </summary>
    private static Color Parse(string color) => (Color)ColorConverter.ConvertFromString(color);
    private static string Lighten(string color, double amount)
    {
        // Each channel moves the fraction amount of the way toward 255, and the cast truncates.
        // For #61E2FF at .20: R 97+158*.2=128.6→128 (0x80), G 226+29*.2=231.8→231 (0xE7), B stays
        // 255, giving #80E7FF. The output has no alpha digits, so any transparency in the input is
        // dropped.
        var c = Parse(color); byte Mix(byte v) => (byte)Math.Clamp(v + ((255 - v) * amount), 0, 255); return $"#{Mix(c.R):X2}{Mix(c.G):X2}{Mix(c.B):X2}";
    }
    /// <summary>
    /// Row order matters: the first row is Get's fallback. Because Get uses FirstOrDefault, a later
    /// row whose key matched an earlier one ignoring case could never be chosen. Each row gives the
    /// key, then the display name, then 21 hex colours in P's parameter order.
    /// </summary>
    public static IReadOnlyList<ThemePreset> Presets { get; } = new[]
    {
        P("radio-red","NorvoNia Red","#E64E59","#15191E","#0E1114","#20252B","#292F36","#151C23","#2B4048","#61E2FF","#F3F5F6","#EAF0F4","#D0D9DE","#263842","#9EABB5","#FFFFFF","#EAF0F4","#D5DCE2","#617079","#50606B","#6D7C86","#2F6578","#E8EEF2"),
        P("midnight-blue","Midnight Blue","#315DCC","#101724","#0A101A","#1A2535","#223047","#121D2A","#2A4668","#65D5FF","#F3F7FC","#E9F1FA","#CBD7E4","#22364A","#93A7BA","#FBFDFF","#E9F1FA","#CAD7E4","#60778C","#506579","#60798E","#315DCC","#E8EEF5"),
        P("ocean","Ocean","#1687A7","#0F1E25","#0A151A","#17303A","#1E3B47","#10252D","#2E5663","#5DE4F4","#F2FBFD","#E6F5F8","#C5DFE6","#24424B","#86A8B1","#FCFFFF","#E6F5F8","#C7E1E7","#5F7880","#506970","#64828A","#1687A7","#E4F0F3"),
        P("emerald","Emerald","#1F9D6A","#10201A","#0A1511","#183228","#214136","#112A21","#315B49","#62E9B3","#F4FBF7","#E9F6EF","#C9E1D5","#294238","#8BA89C","#FEFFFE","#E9F6EF","#C8E1D4","#60796F","#52695F","#617B70","#1F9D6A","#E7F0EC"),
        P("purple","Purple","#8B5CF6","#1B1626","#120E1A","#2B233A","#362B49","#221A31","#51416C","#C4A7FF","#F8F5FD","#F0EAFB","#DACFEA","#433653","#A99DB7","#FFFEFF","#F0EAFB","#DACFEA","#756980","#665A70","#7B6B86","#8B5CF6","#EEE9F5"),
        P("amber","Amber","#D9911A","#211A10","#151008","#34291A","#423421","#2B2114","#5D4A2E","#FFD071","#FCF8F0","#F7EFE2","#E5D4B8","#4D3C27","#AD9C83","#FFFDF8","#F8F0E2","#E5D5BC","#7A6B56","#6A5B49","#806E57","#D9911A","#F2EDE4"),
        P("rose","Rose","#D94B7A","#21151A","#160D11","#35212A","#432B36","#2B1820","#5E3C49","#FF8FB8","#FCF5F8","#F7E9EF","#E6CCD6","#50333F","#B09AA4","#FFFCFD","#F7E9EF","#E4CDD6","#7B6570","#6B5660","#816875","#D94B7A","#F1E8EC"),
        P("slate","Slate","#607D8B","#171B1D","#101315","#252B2E","#30383C","#1D2326","#445158","#B0D5E5","#F5F7F8","#E9EDF0","#D1D9DD","#344148","#98A5AC","#FFFFFF","#E9EDF0","#D1D9DD","#66757D","#59676E","#6E7B82","#607D8B","#E9EEF0"),
        P("cyan","Electric Cyan","#00A8C6","#101D22","#091317","#173039","#1E3D48","#10262E","#2D5967","#48E8FF","#F0FBFD","#E4F4F7","#C4DDE4","#23434D","#86AAB4","#FFFFFF","#E4F4F7","#C4DDE4","#5E7B84","#506A72","#5F7D86","#00A8C6","#E4F0F3"),
        P("teal","Teal","#1C9A92","#10201F","#0A1514","#183230","#20413E","#112A28","#315C57","#65E6DC","#F3FBFA","#E8F6F4","#C7E1DE","#29433F","#8AA9A5","#FEFFFF","#E8F6F4","#C7E1DE","#607B77","#526A66","#617E79","#1C9A92","#E6F0EF"),
        P("cobalt","Cobalt","#2E6BD9","#121A28","#0B101A","#1C293C","#25344B","#141F30","#344E72","#78B8FF","#F2F6FC","#E8EEF8","#CAD5E6","#2B3D57","#92A4BB","#FFFFFF","#E8EEF8","#CAD5E6","#60758F","#51647B","#647A94","#2E6BD9","#E6EBF3"),
        P("indigo","Indigo","#5D5FEF","#17172A","#0E0E1B","#24243C","#30304D","#1D1D31","#45456C","#9EA0FF","#F5F5FC","#EBEBF8","#D1D1E8","#393951","#9C9CB5","#FFFFFF","#EBEBF8","#D1D1E8","#6B6B84","#5B5B72","#70708C","#5D5FEF","#E9E9F2"),
        P("forest","Forest","#3B8C4A","#142018","#0C150F","#203126","#2A3F30","#19291E","#3D5A45","#83D991","#F5FAF6","#EAF4EC","#CEDFD1","#324637","#95A99A","#FFFFFF","#EAF4EC","#CEDFD1","#697B6D","#5A695D","#718076","#3B8C4A","#E8EFEB"),
        P("copper","Copper","#B66A3C","#211914","#150F0B","#352820","#433229","#2B2019","#5D4637","#F0A77B","#FBF7F4","#F5ECE7","#E2D0C5","#493A31","#A99A91","#FFFEFD","#F5ECE7","#E2D0C5","#78695F","#68594F","#7E6E63","#B66A3C","#F0EAE6"),
        P("burgundy","Burgundy","#A93D5D","#211419","#150C10","#352028","#432933","#2B171F","#5D3946","#EA789C","#FBF5F7","#F5E8EC","#E2CBD3","#4B3039","#A8949B","#FFFCFD","#F5E8EC","#E2CBD3","#78636B","#68545C","#7E6670","#A93D5D","#F0E7EA"),
        P("ice","Ice","#5CA6C8","#142027","#0C151A","#21323B","#2A404B","#192A32","#3C5C69","#A9E6FF","#F3FAFD","#E8F4F9","#CBE0E9","#304650","#91A8B2","#FFFFFF","#E8F4F9","#CBE0E9","#647B85","#566972","#68808A","#5CA6C8","#E7F0F4"),
        P("sunset","Sunset","#F06A4A","#241813","#180F0B","#39261F","#493029","#2F1E18","#664438","#FFB07B","#FCF6F2","#F8EAE4","#E8D0C5","#53382F","#B09A90","#FFFDFB","#F8EAE4","#E8D0C5","#80695F","#70594F","#876D62","#F06A4A","#F3EAE6"),
        P("graphite","Graphite","#6E7881","#141618","#0C0E10","#222629","#2C3236","#1A1E21","#3E484F","#B9D2DC","#F5F6F7","#EAECED","#D2D6D8","#363E43","#969EA3","#FFFFFF","#EAECED","#D2D6D8","#677177","#596268","#6E787D","#6E7881","#E9ECED"),
        P("retro-aqua","Retro Aqua","#2D9C9C","#14201F","#0C1514","#203331","#29413E","#192A27","#3C5D58","#7BE5DD","#F3FAF9","#E8F5F2","#C9E1DD","#304742","#90AAA5","#FFFEFD","#E8F5F2","#C9E1DD","#647B76","#566A66","#687F7A","#2D9C9C","#E7F0EE"),
        P("night-gold","Night Gold","#C49A38","#171611","#0D0C09","#28251B","#343024","#201D15","#4A432F","#E6CD76","#FAF8F1","#F3EFE2","#DFD6BA","#494330","#A49D88","#FFFDF8","#F3EFE2","#DFD6BA","#776F5A","#665F4E","#7D745C","#C49A38","#EEEAE0")
    };
}
