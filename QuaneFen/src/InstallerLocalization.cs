/*
 * Holds the installer's visible text in Russian and English. Load chooses the language from an
 * explicit code or the current UI culture, and the indexer then reads strings from the chosen
 * table. Until Load is called, Russian text is served. The tables sit in one static dictionary
 * shared by every instance, so each instance only keeps a reference to its active table and its
 * language code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneFen;

public sealed class InstallerLocalization
{
    /// <summary>
    /// These codes are both the keys of Languages and the only values LanguageCode can take.
    /// </summary>
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// A key missing from the active table comes back unchanged, so this["Unknown"] yields
    /// "Unknown" instead of throwing. Inner lookups use the default comparer, which means key case
    /// must match exactly.
    /// </summary>
    public string this[string key] => _strings.TryGetValue(key, out var text) ? text : key;

    public void Load(string languageCode)
    {
        // A null, empty or whitespace code falls back to the two-letter name of the current UI
        // culture. An explicit code is trimmed first, so " RU " becomes "RU".
        var candidate = string.IsNullOrWhiteSpace(languageCode)
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : languageCode.Trim();
        // Only "ru" in any casing selects Russian, and every other value falls back to English.
        // For example, "de" becomes "en" and "RU" becomes "ru".
        LanguageCode = candidate.Equals(Russian, StringComparison.OrdinalIgnoreCase) ? Russian : English;
        _strings = Languages[LanguageCode];
    }

    /// <summary>
    /// Languages is static, so it is built before this instance initializer reads it.
    /// </summary>
    private IReadOnlyDictionary<string, string> _strings = Languages[Russian];

    public string LanguageCode { get; private set; } = Russian;

    /// <summary>
    /// The outer dictionary ignores case in language codes. Both tables define the same twenty-six
    /// keys, so switching language never turns a found string into its key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Languages =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase) {
            [Russian] = new Dictionary<string, string> {
                ["WindowTitle"] = "Установка Lansavo Launcher",
                ["Header"] = "УСТАНОВКА ЛАУНЧЕРА",
                ["InstallFolder"] = "Папка установки",
                ["Browse"] = "Обзор…",
                ["DesktopShortcut"] = "Создать ярлык на рабочем столе",
                ["SameFolderHint"] = "Игровой клиент можно установить в эту же папку — файлы лаунчера сохранятся.",
                ["Version"] = "Версия лаунчера 1.53",
                ["Cancel"] = "Отмена",
                ["Install"] = "УСТАНОВИТЬ",
                ["Language"] = "Язык",
                ["ChooseFolderTitle"] = "Выберите папку для Lansavo Launcher",
                ["Installing"] = "Устанавливаем лаунчер…",
                ["Installed"] = "Lansavo Launcher успешно установлен.",
                ["LaunchQuestion"] = "Установка завершена. Запустить лаунчер?",
                ["ErrorTitle"] = "Ошибка установки",
                ["ChooseInstallFolder"] = "Выберите папку установки.",
                ["RootNotAllowed"] = "Нельзя устанавливать лаунчер в корень диска.",
                ["PayloadMissing"] = "Файл лаунчера не найден внутри установщика.",
                ["InstallerUnknown"] = "Не удалось определить файл установщика.",
                ["LauncherFilesMissing"] = "В выбранной папке не найдены файлы Lansavo Launcher.",
                ["UninstallConfirm"] = "Удалить Lansavo Launcher? Игровой клиент и выбранная папка игры останутся на компьютере.",
                ["UninstallCompleted"] = "Lansavo Launcher удалён. Игровой клиент не затронут.",
                ["UninstallShortcut"] = "Удалить Lansavo Launcher",
                ["LauncherDescription"] = "Официальный лаунчер MMORPG Last Chaos Lansavo — Veldanor",
                ["WshUnavailable"] = "Windows Script Host недоступен.",
                ["ShortcutFailed"] = "Не удалось создать ярлык.",
            },
            [English] = new Dictionary<string, string> {
                ["WindowTitle"] = "QuaneFen",
                ["Header"] = "LAUNCHER SETUP",
                ["InstallFolder"] = "Installation folder",
                ["Browse"] = "Browse…",
                ["DesktopShortcut"] = "Create a desktop shortcut",
                ["SameFolderHint"] = "The game client can be installed in this folder too — launcher files will be preserved.",
                ["Version"] = "Launcher version 1.53",
                ["Cancel"] = "Cancel",
                ["Install"] = "INSTALL",
                ["Language"] = "Language",
                ["ChooseFolderTitle"] = "Choose a folder for Lansavo Launcher",
                ["Installing"] = "Installing the launcher…",
                ["Installed"] = "Lansavo Launcher was installed successfully.",
                ["LaunchQuestion"] = "Installation is complete. Start the launcher?",
                ["ErrorTitle"] = "Installation error",
                ["ChooseInstallFolder"] = "Choose an installation folder.",
                ["RootNotAllowed"] = "The launcher cannot be installed in a drive root.",
                ["PayloadMissing"] = "The launcher file was not found inside the installer.",
                ["InstallerUnknown"] = "Could not determine the installer file.",
                ["LauncherFilesMissing"] = "Lansavo Launcher files were not found in the selected folder.",
                ["UninstallConfirm"] = "Uninstall Lansavo Launcher? The game client and selected game folder will remain on this computer.",
                ["UninstallCompleted"] = "Lansavo Launcher was uninstalled. The game client was not changed.",
                ["UninstallShortcut"] = "Uninstall Lansavo Launcher",
                ["LauncherDescription"] = "Official Last Chaos Lansavo MMORPG launcher — Veldanor",
                ["WshUnavailable"] = "Windows Script Host is unavailable.",
                ["ShortcutFailed"] = "Could not create the shortcut.",
            },
        };
}
