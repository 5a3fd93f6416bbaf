/*
 * Plain data classes that describe a settings backup: a format version, an export date kept as a
 * string, a list of custom API entries, and a list of local setting entries. Each local setting
 * entry holds its type and its value as strings.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Windows.Storage;
using Newtonsoft.Json;

namespace EVNOVIO.Services
{
    public sealed class SettingsBackup
    {
        public int FormatVersion { get; set; }

        public List<CustomApiBackup> CustomApis { get; set; }

        public List<LocalSettingBackup> LocalSettings { get; set; }

        public string ExportDate { get; set; }
    }

    public sealed class CustomApiBackup
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string ModelName { get; set; }

        public string ApiUrl { get; set; }

        public string ApiKey { get; set; }
    }

    public sealed class LocalSettingBackup
    {
        public string Key { get; set; }

        public string Type { get; set; }

        public string Value { get; set; }

        public string 注释 { get; set; }
    }
}
