/*
 * Fixed ordered list of twenty named colours, each a display name paired with a six-digit hex RGB
 * code written without a leading '#'.
 */
using System.Collections.Generic;

namespace ScanToTopo.Core
{
    /// <summary>Palette nommée des couleurs attribuées aux projets ouverts (20 entrées).</summary>
    public static class ColorPalette
    {
        /// <summary>
        /// readonly fixes only the reference, so the List itself can still be changed; the tuple
        /// names let callers read Colors[i].Name and Colors[i].Hex.
        /// </summary>
        public static readonly List<(string Name, string Hex)> Colors = new List<(string, string)>
        {
            ("Bleu", "2196F3"),
            ("Rouge", "E53935"),
            ("Vert", "43A047"),
            ("Orange", "FB8C00"),
            ("Violet", "8E24AA"),
            ("Turquoise", "00ACC1"),
            ("Rose", "D81B60"),
            ("Jaune", "FDD835"),
            ("Marron", "6D4C41"),
            ("Gris ardoise", "546E7A"),
            ("Vert clair", "7CB342"),
            ("Bleu marine", "1A237E"),
            ("Corail", "FF7043"),
            ("Indigo", "3949AB"),
            ("Vert émeraude", "00897B"),
            ("Magenta", "AB47BC"),
            ("Ocre", "C0A030"),
            ("Bleu ciel", "4FC3F7"),
            ("Bordeaux", "8B2635"),
            ("Vert olive", "827717"),
        };
    }
}
