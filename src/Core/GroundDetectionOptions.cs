using System;

namespace ScanToTopo.Core
{
    public class GroundDetectionOptions
    {
        /// <summary>Cell size en pieds. Défaut 3.28 pieds ≈ 1 m.</summary>
        public double CellSize = 3.28084;

        /// <summary>Seuil de distance outlier en pieds. Plus le terrain est accidenté, plus il faut gonfler.</summary>
        public double OutlierThreshold = 1.64042; // 0.5 m

        /// <summary>Distance moyenne cible entre points.</summary>
        public double AverageDistance = 0.05;

        /// <summary>Nombre max de points par tile.</summary>
        public int MaxPointsPerTile = 200_000;

        /// <summary>Subdivision de la grille : tileGridSize x tileGridSize. Augmenter pour gros nuages.</summary>
        public int TileGridSize = 4;

        /// <summary>Construit des options depuis des valeurs en mètres (conversion auto en pieds).</summary>
        public static GroundDetectionOptions FromMeters(double cellSizeMeters, double outlierThresholdMeters)
        {
            return new GroundDetectionOptions
            {
                CellSize = cellSizeMeters * 3.28083989501,
                OutlierThreshold = outlierThresholdMeters * 3.28083989501,
                AverageDistance = Math.Max(0.02, cellSizeMeters * 3.28083989501 / 6.0),
                MaxPointsPerTile = 200_000,
                TileGridSize = 4,
            };
        }
    }
}
