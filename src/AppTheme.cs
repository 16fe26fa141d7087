/*
 * Declares three theme values; Light comes first, so default(AppTheme) is Light.
 */
namespace PdfG;

internal enum AppTheme { Light, Grey, Dark }
