/*
 * Holds section curves. TakeSingle hands over the only curve and clears the list so Dispose no
 * longer releases it, and throws when the list does not hold exactly one curve.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace PathSection;

internal sealed class FixedSectionInput : IDisposable
{
    internal readonly List<Curve> Curves = new();

    internal Curve TakeSingle()
    {
        if (Curves.Count != 1)
            throw new InvalidOperationException("剖面数量不一致。");
        Curve result = Curves[0];
        Curves.Clear();
        return result;
    }

    public void Dispose()
    {
        foreach (var curve in Curves) curve.Dispose();
        Curves.Clear();
    }
}
