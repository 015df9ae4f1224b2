/*
 * Enumerates language profiles: four named languages, plus Mixed and Default.
 */
using System.Text.Json;

namespace TorraRen.Services;

public enum LanguageProfile
{
    English, Russian, Ukrainian, Chinese, Mixed, Default
}
