/*
 * Holds update details mapped from JSON with lowercase keys. Every field is a string that defaults
 * to empty, so an absent key leaves an empty string instead of null.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TabExplorer.Services;

public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("installer")]
    public string Installer { get; set; } = "";

    [JsonPropertyName("released")]
    public string Released { get; set; } = "";
}
