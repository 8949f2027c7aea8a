/*
 * Language choices: follow the system, or English, Russian, Arabic, Chinese.
 */
namespace windows_clementine.Services;

public enum AppLanguage
{
    System,
    English,
    Russian,
    Arabic,
    Chinese
}
