/*
 * Looks up user-facing strings by key in English or French, using one language shared by the whole
 * process. Set switches the language only to a code present in Texts, after trimming and
 * lowercasing. T resolves a key in the current dictionary, falls back to the English one and then
 * to the key itself, and fills {0}-style placeholders with string.Format when arguments are given.
 */
using System;
using System.Collections.Generic;

public static class Lang
{
    /// <summary>
    /// Starts as "en" and is changed only by Set, which assigns only codes found in Texts, so it
    /// always holds "en" or "fr"; being static, one change affects every caller.
    /// </summary>
    private static string _current = "en";

    /// <summary>
    /// Outer keys are lowercase language codes compared case-sensitively; both inner dictionaries
    /// carry the same keys, and texts with {0} or {1} expect that many arguments from T.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts =
        new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["title_list"] = "=== EVTAREL RedM Tool - List ===",
                ["title_export"] = "=== EVTAREL RedM Tool - Export DDS ===",
                ["title_replace"] = "=== EVTAREL RedM Tool - Replace Texture ===",
                ["title_inspect"] = "=== EVTAREL RedM Tool - Inspect ===",
                ["ytd"] = "YTD",
                ["source_ytd"] = "Source YTD",
                ["oodle"] = "Oodle",
                ["texture"] = "Texture",
                ["dds"] = "DDS",
                ["output_ytd"] = "Output YTD",
                ["dds_folder"] = "DDS folder",
                ["loaded"] = "Loaded successfully.",
                ["version"] = "Version",
                ["flags"] = "Flags",
                ["virtual_flags"] = "VirtualFlags",
                ["physical_flags"] = "PhysicalFlags",
                ["virtual_data"] = "VirtualData",
                ["physical_data"] = "PhysicalData",
                ["bytes"] = "bytes",
                ["textures"] = "=== Textures ===",
                ["detected_textures"] = "=== Detected textures ===",
                ["no_texture"] = "No texture detected.",
                ["export_done"] = "Export completed.",
                ["log"] = "Log",
                ["target_found"] = "Target texture found:",
                ["input_dds"] = "Input DDS:",
                ["replacement_done"] = "Replacement completed.",
                ["new_ytd"] = "New YTD",
                ["texture_not_found"] = "Texture not found.",
                ["available_textures"] = "Available textures:",
                ["dump_created"] = "Dump created:",
                ["strings"] = "Strings",
                ["textures_txt"] = "Textures txt",
                ["inspect_done"] = "Inspection completed.",

                ["usage_note"] = "Note: for _nya / CitiCon Deflate .ytd files, Oodle is not required.",
                ["usage_title"] = "MivaRel",
                ["usage_commands"] = "Commands:",

                ["file_ytd_missing"] = "YTD file not found.",
                ["file_dds_missing"] = "DDS file not found.",
                ["file_oodle_missing"] = "Oodle DLL not found.",
                ["rsc8_invalid"] = "Invalid file: this is not an RSC8 file.",
                ["oodle_required"] = "This YTD uses Oodle. Add the path to oo2core_5_win64.dll as the last argument.",
                ["replace_deflate_only"] = "V1 replacement is only allowed on Deflate / CitiCon YTD files. Current compression: {0}",
                ["width_mismatch"] = "Width mismatch. YTD={0}, DDS={1}",
                ["height_mismatch"] = "Height mismatch. YTD={0}, DDS={1}",
                ["mip_mismatch"] = "MipCount mismatch. YTD={0}, DDS={1}",
                ["format_mismatch"] = "DXGI format mismatch. YTD={0}, DDS={1}",
                ["data_size_mismatch"] = "Texture data size mismatch. YTD={0}, DDS={1}",

                ["dds_too_small"] = "Invalid DDS: file is too small.",
                ["dds_magic_missing"] = "Invalid DDS: missing DDS magic.",
                ["dds_header_invalid"] = "Invalid DDS: incorrect header size ({0}).",
                ["dds_unsupported_format"] = "Unsupported DDS format: FourCC={0}",
                ["dds_no_texture_data"] = "Invalid DDS: no texture data."
            },

            ["fr"] = new Dictionary<string, string>
            {
                ["title_list"] = "=== EVTAREL RedM Tool - Liste ===",
                ["title_export"] = "=== EVTAREL RedM Tool - Export DDS ===",
                ["title_replace"] = "=== EVTAREL RedM Tool - Remplacement Texture ===",
                ["title_inspect"] = "=== EVTAREL RedM Tool - Inspection ===",
                ["ytd"] = "YTD",
                ["source_ytd"] = "YTD source",
                ["oodle"] = "Oodle",
                ["texture"] = "Texture",
                ["dds"] = "DDS",
                ["output_ytd"] = "YTD sortie",
                ["dds_folder"] = "Dossier DDS",
                ["loaded"] = "Chargement réussi.",
                ["version"] = "Version",
                ["flags"] = "Flags",
                ["virtual_flags"] = "VirtualFlags",
                ["physical_flags"] = "PhysicalFlags",
                ["virtual_data"] = "VirtualData",
                ["physical_data"] = "PhysicalData",
                ["bytes"] = "octets",
                ["textures"] = "=== Textures ===",
                ["detected_textures"] = "=== Textures détectées ===",
                ["no_texture"] = "Aucune texture détectée.",
                ["export_done"] = "Export terminé.",
                ["log"] = "Log",
                ["target_found"] = "Texture cible trouvée :",
                ["input_dds"] = "DDS entrant :",
                ["replacement_done"] = "Remplacement terminé.",
                ["new_ytd"] = "Nouveau YTD",
                ["texture_not_found"] = "Texture introuvable.",
                ["available_textures"] = "Textures disponibles :",
                ["dump_created"] = "Dump créé :",
                ["strings"] = "Strings",
                ["textures_txt"] = "Textures txt",
                ["inspect_done"] = "Inspection terminée.",

                ["usage_note"] = "Note : pour les .ytd _nya / CitiCon Deflate, Oodle n'est pas nécessaire.",
                ["usage_title"] = "MivaRel",
                ["usage_commands"] = "Commandes :",

                ["file_ytd_missing"] = "Fichier YTD introuvable.",
                ["file_dds_missing"] = "DDS introuvable.",
                ["file_oodle_missing"] = "DLL Oodle introuvable.",
                ["rsc8_invalid"] = "Fichier invalide : ce n'est pas un RSC8.",
                ["oodle_required"] = "Ce YTD utilise Oodle. Ajoute le chemin vers oo2core_5_win64.dll en dernier argument.",
                ["replace_deflate_only"] = "Remplacement V1 autorisé uniquement sur les YTD Deflate / CitiCon. Compression actuelle : {0}",
                ["width_mismatch"] = "Largeur incompatible. YTD={0}, DDS={1}",
                ["height_mismatch"] = "Hauteur incompatible. YTD={0}, DDS={1}",
                ["mip_mismatch"] = "MipCount incompatible. YTD={0}, DDS={1}",
                ["format_mismatch"] = "Format DXGI incompatible. YTD={0}, DDS={1}",
                ["data_size_mismatch"] = "Taille des données incompatible. YTD={0}, DDS={1}",

                ["dds_too_small"] = "DDS invalide : fichier trop petit.",
                ["dds_magic_missing"] = "DDS invalide : magic DDS absent.",
                ["dds_header_invalid"] = "DDS invalide : header size incorrect ({0}).",
                ["dds_unsupported_format"] = "Format DDS non supporté : FourCC={0}",
                ["dds_no_texture_data"] = "DDS invalide : aucune donnée texture."
            }
        };

    /// <summary>
    /// For example " FR " becomes "fr" and is accepted, while "de" is ignored and the previous
    /// language stays active.
    /// </summary>
    public static void Set(string language)
    {
        // Null, empty and whitespace-only input leaves the current language unchanged.
        if (string.IsNullOrWhiteSpace(language))
            return;

        // The invariant culture keeps lowercasing independent of the user's locale, which matters
        // because the dictionary keys are matched case-sensitively.
        language = language.Trim().ToLowerInvariant();

        if (Texts.ContainsKey(language))
            _current = language;
    }

    /// <summary>
    /// Example: with "fr" active, T("width_mismatch", 512, 256) returns "Largeur incompatible.
    /// YTD=512, DDS=256".
    /// </summary>
    public static string T(string key, params object[] args)
    {
        Dictionary<string, string> currentDictionary;
// Falls back to English if the current code has no dictionary, which Set itself never allows.
if (!Texts.TryGetValue(_current, out currentDictionary))
    currentDictionary = Texts["en"];

string value;
// A key missing from the current language is taken from English, and missing there too the key
// itself is returned, for example T("unknown_key") gives "unknown_key".
if (!currentDictionary.TryGetValue(key, out value))
{
    if (!Texts["en"].TryGetValue(key, out value))
        value = key;
}

        // Without arguments the text is returned untouched, so literal braces survive without
        // going through string.Format.
        if (args.Length == 0)
            return value;

        // string.Format uses the current culture for numbers and dates, ignores surplus arguments,
        // and throws FormatException when a placeholder index exceeds the arguments supplied.
        return string.Format(value, args);
    }
}
