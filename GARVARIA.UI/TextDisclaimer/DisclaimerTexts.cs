/*
 * Supplies risk-disclosure and EULA text, resolved anew on each access: a non-blank Brand override
 * wins, otherwise the contents of a text file beside the executable. Each file is read at most
 * once through a Lazy, so later changes to it are not seen, and a missing or failed read stays
 * cached as null. Paragraphs splits the resolved text on blank lines. The two classes differ only
 * in source property, file name and what Text returns when both sources are blank.
 */
using System;
using System.Linq;
using System.Reflection;

namespace GARVARIA.UI.TextDisclaimer
{
    public static class RiskDisclosureText
    {
        private static string ResolveText()
        {
            var overridden = GARVARIA.Domain.Branding.Brand.RiskDisclosure;
            if (!string.IsNullOrWhiteSpace(overridden))
            {
                return overridden;
            }

            var fallback = BundledRiskLazy.Value;
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            return null;
        }

        /// <summary>
        /// Empty when neither source has content, which makes Paragraphs an empty list.
        /// </summary>
        public static string Text => ResolveText() ?? string.Empty;

        public static bool HasContent => !string.IsNullOrWhiteSpace(ResolveText());

        public static System.Collections.Generic.IReadOnlyList<string> Paragraphs =>
            Split(Text);

        /// <summary>
        /// Splits on a blank line in either line-ending style and trims each piece: "a\n\n\nb"
        /// gives "a" and "b", since Trim removes the leftover newline.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> Split(string text) =>
            text.Split(_paragraphSeparators, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToArray();

        private static readonly string[] _paragraphSeparators = new[] { "\r\n\r\n", "\n\n" };

        private static readonly System.Lazy<string> BundledRiskLazy = new(() =>
        {
            try
            {
                // Assembly.Location can be empty, so an empty value becomes null and the process
                // path is tried next; with neither, the lookup ends with null.
                var entryLocation = Assembly.GetEntryAssembly()?.Location;
                var exeDir = System.IO.Path.GetDirectoryName(
                    (string.IsNullOrEmpty(entryLocation) ? null : entryLocation) ?? System.Environment.ProcessPath ?? string.Empty);
                if (string.IsNullOrEmpty(exeDir))
                {
                    return null;
                }

                var filePath = System.IO.Path.Combine(exeDir, "risk-disclosure.txt");
                return System.IO.File.Exists(filePath) ? System.IO.File.ReadAllText(filePath) : null;
            }
            catch
            {
                // Any path or I/O failure counts the same as a missing file.
                return null;
            }
        });

    }

    public static class BriveTraEulaText
    {
        private static string ResolveText()
        {
            var overriddenText = GARVARIA.Domain.Branding.Brand.EulaRiskDisclosure;
            if (!string.IsNullOrWhiteSpace(overriddenText))
            {
                return overriddenText;
            }

            var fallback = BundledEulaLazy.Value;
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            return null;
        }

        /// <summary>
        /// A notice is returned when no source has content, so Paragraphs here always holds at
        /// least one entry.
        /// </summary>
        public static string Text => ResolveText()
            ?? "End User License Agreement is currently unavailable. Please check your internet connection and restart the application.";

        public static System.Collections.Generic.IReadOnlyList<string> Paragraphs =>
            Split(Text);

        private static System.Collections.Generic.IReadOnlyList<string> Split(string text) =>
            text.Split(_paragraphSeparators, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToArray();

        private static readonly string[] _paragraphSeparators = new[] { "\r\n\r\n", "\n\n" };

        private static readonly System.Lazy<string> BundledEulaLazy = new(() =>
        {
            try
            {
                var entryLocation = Assembly.GetEntryAssembly()?.Location;
                var exeDir = System.IO.Path.GetDirectoryName(
                    (string.IsNullOrEmpty(entryLocation) ? null : entryLocation) ?? System.Environment.ProcessPath ?? string.Empty);
                if (string.IsNullOrEmpty(exeDir))
                {
                    return null;
                }

                var filePath = System.IO.Path.Combine(exeDir, "eula.txt");
                return System.IO.File.Exists(filePath) ? System.IO.File.ReadAllText(filePath) : null;
            }
            catch
            {
                return null;
            }
        });
    }
}
