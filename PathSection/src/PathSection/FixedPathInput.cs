/*
 * Owns the path to model and copies of its two end limit lines. Explicit selection state is used
 * when a selection is given; otherwise, with AuxiliaryCuts on, EndLimitFinder resolves the limits
 * from the document. Dispose releases all three.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace PathSection;

internal sealed class FixedPathInput : IDisposable
{
    internal Curve Path { get; }
    private Curve? firstLimit;
    private Curve? secondLimit;

    internal FixedPathInput(RhinoDoc doc, Curve path, ModelOptions options,
        ICollection<Guid> excluded, LpswPathSelection? selection = null)
    {
        try
        {
            if (selection is not null)
            {
                Path = selection.FixedPath(options.AuxiliaryCuts);
                if (options.AuxiliaryCuts)
                {
                    firstLimit = selection.First!.DuplicateCurve();
                    secondLimit = selection.Second!.DuplicateCurve();
                }
                return;
            }
            Path = options.AuxiliaryCuts
                ? EndLimitFinder.FixedPath(doc, path, excluded,
                    (first, second) => { firstLimit = first.DuplicateCurve();
                        secondLimit = second.DuplicateCurve(); })!
                : path.DuplicateCurve();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Both limits stay null when AuxiliaryCuts was off.
    /// </summary>
    internal void UpdateHighlight(SelectionHighlight? highlight) =>
        highlight?.SetEndLimits(firstLimit, secondLimit);

    public void Dispose()
    {
        Path?.Dispose();
        firstLimit?.Dispose();
        secondLimit?.Dispose();
    }
}
