using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>What may be offered, and what one grid shows, from data.</summary>
    public static class ShapeGate
    {
        /// <summary>
        /// Whether enough bosses have been defeated for the shape. With no record to
        /// stand on it stands open; if reading the record fails, it is closed.
        /// </summary>
        public static bool Reached(ShapeInfo shape)
        {
            // No shape, or a shape with no boss requirement, is always open.
            if (shape == null || shape.bosses <= 0)
            {
                return true;
            }
            Func<int> bosses = PowerRules.Bosses;
            if (bosses == null)
            {
                return true;
            }
            try
            {
                return bosses() >= shape.bosses;
            }
            catch (Exception)
            {
                // A failing boss count closes the shape, while PowerRules.Might leaves might
                // uncapped in the same case.
                return false;
            }
        }

        /// <summary>
        /// Whether the shape's pack is open and the shape is not held back.
        /// </summary>
        public static bool Shown(ShapeInfo shape)
        {
            // A held-back shape stays hidden even when its pack is open.
            return shape != null && Packs.Open(shape.pack) && !Packs.Held(shape.id);
        }

        /// <summary>Whether an oath's pack is open.</summary>
        public static bool Shown(OathInfo oath)
        {
            return oath != null && Packs.Open(oath.pack);
        }
    }

    /// <summary>
    /// Rows for the grids, keeping a row short enough for its text.
    /// </summary>
    public static class ShapeGrid
    {
        /// <summary>Buttons to a row of a family's forms.</summary>
        public const int PerRow = 3;

        /// <summary>Buttons to a row of the arts list.</summary>
        public const int ArtsPerRow = 3;

        /// <summary>The width a row may take.</summary>
        public const float RowWidth = 484f;

        /// <summary>The width of the label at the head of a row.</summary>
        public const float LabelWidth = 108f;

        public const float Spacing = 6f;
        public const float RowHeight = 44f;

        /// <summary>
        /// The smallest width a button may get.
        /// </summary>
        public const float MinButton = 96f;

        /// <summary>A row whose longest label is too long, for the wrapped name.</summary>
        public const float TallRow = 58f;

        /// <summary>
        /// The label length past which a row is drawn taller.
        /// </summary>
        public const int LongLabel = 40;

        /// <summary>The smallest text size.</summary>
        public const int MinText = 11;

        /// <summary>
        /// The padding inside a button's slot, each side.
        /// </summary>
        public const float Inset = 4f;

        /// <summary>
        /// The width each button takes, so a row of them still adds to <see cref="RowWidth"/>.
        /// </summary>
        public static float ButtonWidth(int buttons, bool label)
        {
            // Three buttons beside a label get (484 − 114 − 12) / 3 ≈ 119.3 each, and about 157.3
            // without the label. Zero or fewer buttons give 0.
            return buttons <= 0 ? 0f
                : (RowWidth - (label ? LabelWidth + Spacing : 0f) - Spacing * (buttons - 1)) / buttons;
        }

        /// <summary>
        /// Items cut into the rows they are shown in.
        /// </summary>
        public static List<List<T>> Rows<T>(IList<T> items, int perRow)
        {
            var rows = new List<List<T>>();
            // Null or empty items give no rows.
            if (items == null || items.Count == 0)
            {
                return rows;
            }
            if (perRow < 1)
            {
                // A per-row count of 0 or below puts one item in each row.
                perRow = 1;
            }
            // The last row takes what is left: seven items at three per row give rows of 3, 3 and
            // 1.
            for (int start = 0; start < items.Count; start += perRow)
            {
                var row = new List<T>();
                for (int i = start; i < items.Count && i < start + perRow; i++)
                {
                    row.Add(items[i]);
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// <see cref="TallRow"/> when a label is past <see cref="LongLabel"/>, otherwise
        /// <see cref="RowHeight"/>.
        /// </summary>
        public static float Height(IEnumerable<string> labels)
        {
            if (labels != null)
            {
                foreach (string label in labels)
                {
                    // One label over 40 characters makes the whole row tall. Null labels are
                    // skipped.
                    if (label != null && label.Length > LongLabel)
                    {
                        return TallRow;
                    }
                }
            }
            return RowHeight;
        }

        /// <summary>The name a form is shown under.</summary>
        public static string Label(string shapeId)
        {
            return Glossary.NamedUnder(Glossary.ShapeKey(shapeId, "name"));
        }
    }
}
