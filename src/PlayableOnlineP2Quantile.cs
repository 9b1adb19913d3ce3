/*
 * Estimates one quantile of a value stream in constant memory using five markers. The first five
 * values are kept sorted and the quantile is read from them by rank. After that, each value widens
 * the end markers if needed, shifts the positions of markers above its cell, and advances every
 * desired position by a fixed increment. The three inner markers are then moved one position
 * toward their desired spots, with their heights set by parabolic interpolation or, if that would
 * break the ordering, by linear interpolation. Value reports the middle marker's height.
 */
using System;

internal sealed class PlayableOnlineP2Quantile
{
    private readonly double probability;
    /// <summary>
    /// Heights stay sorted ascending; index 0 tracks the minimum seen, index 4 the maximum, and
    /// index 2 the estimate.
    /// </summary>
    private readonly double[] markerHeights = new double[5];
    /// <summary>
    /// Positions are 1-based counts of observations at or below each marker.
    /// </summary>
    private readonly int[] markerPositions = new int[5];
    private readonly double[] desiredPositions = new double[5];
    private readonly double[] desiredIncrements = new double[5];
    private int count;

    public PlayableOnlineP2Quantile(double probability)
    {
        // Probability must lie strictly between 0 and 1, so the desired positions stay strictly
        // inside the marker range.
        if (probability <= 0d || probability >= 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(probability));
        }

        this.probability = probability;
        // Desired positions advance by these amounts per observation: 0, p/2, p, (1+p)/2 and 1.
        desiredIncrements[0] = 0d;
        desiredIncrements[1] = probability * 0.5;
        desiredIncrements[2] = probability;
        desiredIncrements[3] = (1d + probability) * 0.5;
        desiredIncrements[4] = 1d;
    }

    public double Value
    {
        get
        {
            if (count == 0)
            {
                return 0d;
            }

            if (count <= 5)
            {
                // Exact rank for small samples; for example, with 3 values and p 0.95, ceil(2.85)
                // - 1 = 2 selects the largest.
                var rank = (int)Math.Ceiling(count * probability) - 1;
                if (rank < 0)
                {
                    rank = 0;
                }

                if (rank >= count)
                {
                    rank = count - 1;
                }

                return markerHeights[rank];
            }

            return markerHeights[2];
        }
    }

    /// <summary>
    /// The increments depend only on probability, so they survive a reset.
    /// </summary>
    public void Reset()
    {
        count = 0;
        Array.Clear(markerHeights, 0, markerHeights.Length);
        Array.Clear(markerPositions, 0, markerPositions.Length);
        Array.Clear(desiredPositions, 0, desiredPositions.Length);
    }

    public void Add(double value)
    {
        int cellIndex;
        if (count < 5)
        {
            var insertionIndex = count;
            // Insertion sort keeps the first five values ordered, which InitializeMarkers relies
            // on.
            while (insertionIndex > 0 && markerHeights[insertionIndex - 1] > value)
            {
                markerHeights[insertionIndex] = markerHeights[insertionIndex - 1];
                --insertionIndex;
            }

            markerHeights[insertionIndex] = value;
            ++count;
            if (count == 5)
            {
                InitializeMarkers();
            }

            return;
        }

        // Finds the cell the value falls in; values beyond either end replace that end marker's
        // height, so the end heights track the minimum and maximum.
        if (value < markerHeights[0])
        {
            markerHeights[0] = value;
            cellIndex = 0;
        }
        else if (value < markerHeights[1])
        {
            cellIndex = 0;
        }
        else if (value < markerHeights[2])
        {
            cellIndex = 1;
        }
        else if (value < markerHeights[3])
        {
            cellIndex = 2;
        }
        else if (value <= markerHeights[4])
        {
            cellIndex = 3;
        }
        else
        {
            markerHeights[4] = value;
            cellIndex = 3;
        }

        // Only markers above the cell gain a position, since the new value ranks below them.
        for (var index = cellIndex + 1; index < 5; ++index)
        {
            ++markerPositions[index];
        }

        for (var index = 0; index < 5; ++index)
        {
            desiredPositions[index] += desiredIncrements[index];
        }

        // The end markers never move, as they always sit at positions 1 and count.
        for (var index = 1; index <= 3; ++index)
        {
            AdjustMarker(index);
        }

        ++count;
    }

    private void InitializeMarkers()
    {
        for (var index = 0; index < 5; ++index)
        {
            markerPositions[index] = index + 1;
        }

        desiredPositions[0] = 1d;
        // Starting desired positions are 1, 1+2p, 1+4p, 3+2p and 5; for p 0.95 these are 1, 2.9,
        // 4.8, 4.9 and 5.
        desiredPositions[1] = 1d + 2d * probability;
        desiredPositions[2] = 1d + 4d * probability;
        desiredPositions[3] = 3d + 2d * probability;
        desiredPositions[4] = 5d;
    }

    private void AdjustMarker(int index)
    {
        var delta = desiredPositions[index] - markerPositions[index];
        // A marker moves only when at least one whole position off target and only if it would not
        // land on a neighbor, which keeps positions strictly increasing.
        var step = delta >= 1d ? 1 : delta <= -1d ? -1 : 0;
        if (step == 0 ||
            (step > 0 && markerPositions[index + 1] - markerPositions[index] <= 1) ||
            (step < 0 && markerPositions[index - 1] - markerPositions[index] >= -1))
        {
            return;
        }

        double left = markerPositions[index] - markerPositions[index - 1];
        double right = markerPositions[index + 1] - markerPositions[index];
        double span = markerPositions[index + 1] - markerPositions[index - 1];
        // Parabolic estimate through the marker and its two neighbors, weighted by their position
        // gaps.
        var proposed = markerHeights[index] + step / span *
            ((left + step) * (markerHeights[index + 1] - markerHeights[index]) / right +
             (right - step) * (markerHeights[index] - markerHeights[index - 1]) / left);

        // The parabolic value is accepted only if it stays strictly between the neighbor heights,
        // keeping heights sorted.
        if (proposed > markerHeights[index - 1] && proposed < markerHeights[index + 1])
        {
            markerHeights[index] = proposed;
        }
        else
        {
            // Falls back to linear interpolation toward the neighbor in the direction of the step.
            var neighbor = index + step;
            markerHeights[index] += step *
                (markerHeights[neighbor] - markerHeights[index]) /
                (markerPositions[neighbor] - markerPositions[index]);
        }

        markerPositions[index] += step;
    }
}
