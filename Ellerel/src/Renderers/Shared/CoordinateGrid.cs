/*
 * Sorts coordinates into distinct grid lines, merging each value that lies within TOLERANCE of the
 * last kept line; IndexOf then maps a value to the first line within TOLERANCE, or throws if none
 * matches.
 */
namespace Ellerel.Renderers.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class CoordinateGrid
{
  public const float TOLERANCE = 0.01f;

  public static IReadOnlyList<float> Group(IEnumerable<float> coordinates)
  {
    var groups = new List<float>();
    foreach (var coordinate in coordinates.OrderBy(value => value))
      if (groups.Count == 0 || Math.Abs(groups[^1] - coordinate) > TOLERANCE)
        groups.Add(coordinate);
    return groups;
  }

  public static int IndexOf(IReadOnlyList<float> coordinates, float value)
  {
    for (var i = 0; i < coordinates.Count; i++)
      if (Math.Abs(coordinates[i] - value) <= TOLERANCE)
        return i;
    throw new InvalidOperationException(
      "Layout cell coordinate could not be mapped to the reconstructed grid.");
  }
}
