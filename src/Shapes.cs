    using System.Collections.Generic;
    using UnityEngine;

    namespace StackUp
    {
        /// <summary>
        /// Tetris shapes as ASCII grids. Each shape is made of four cells (CellsPerPiece).
        /// </summary>
        public static class Shapes
        {
            public const int CellsPerPiece = 4;

            /// <summary>
            /// Each string is a row from top to bottom; 'X' marks a filled cell, and every row of a
            /// shape must be the same length.
            /// </summary>
            static readonly Dictionary<ShapeId, string[]> rows = new Dictionary<ShapeId, string[]>
            {
                { ShapeId.I, new[] { "XXXX" } },
                { ShapeId.O, new[] { "XX", "XX" } },
                { ShapeId.T, new[] { ".X.", "XXX" } },
                { ShapeId.L, new[] { "..X", "XXX" } },
                { ShapeId.J, new[] { "X..", "XXX" } },
                { ShapeId.S, new[] { ".XX", "XX." } },
                { ShapeId.Z, new[] { "XX.", ".XX" } },
            };

            public static readonly ShapeId[] All = { ShapeId.I, ShapeId.O, ShapeId.T, ShapeId.L, ShapeId.J, ShapeId.S, ShapeId.Z };
            public static readonly Mat[] AllMats = { Mat.Plain, Mat.Tofu, Mat.Cloud, Mat.Ice, Mat.Stone };

            /// <summary>Size of the cell grid a shape sits in (before rotation).</summary>
            public static Vector2Int GridSize(ShapeId s) => new Vector2Int(rows[s][0].Length, rows[s].Length);

            /// <summary>
            /// Centre of each filled cell relative to the piece centre, in cell units.
            /// </summary>
            public static List<Vector2> CellCentres(ShapeId s)
            {
                var result = new List<Vector2>();
                var grid = rows[s];
                int h = grid.Length, w = grid[0].Length;
                for (int r = 0; r < h; r++)
                    for (int c = 0; c < w; c++)
                        if (grid[r][c] == 'X')
                            result.Add(new Vector2(c - (w - 1) * 0.5f, (h - 1) * 0.5f - r));
                return result;
            }

            /// <summary>
            /// Lower-case name of a shape or material.
            /// </summary>
            public static string Name(ShapeId s) => s.ToString().ToLowerInvariant();
            public static string Name(Mat m) => m.ToString().ToLowerInvariant();
        }
    }
