using System.Resources;
using Windows.Globalization;

namespace windows_clementine.Services;

public sealed partial class LocalizationService
{
    private AppLanguage _languageOverride;
}
