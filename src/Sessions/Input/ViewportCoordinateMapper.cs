/*
 * Maps pointer positions in a viewport to 0–1 coordinates within a remote frame drawn with uniform
 * scaling and centred letterbox bars. TryComputeUniformContentBounds finds the drawn rectangle,
 * and TryMapToNormalized subtracts that rectangle's offset and divides by its size.
 */
using System;

namespace RemoteDesk.App.Sessions.Input;

public readonly record struct ContentViewportBounds(
    double OffsetX,
    double OffsetY,
    double RenderedWidth,
    double RenderedHeight);

public static class ViewportCoordinateMapper
{
    public static bool TryComputeUniformContentBounds(
        double viewportWidth,
        double viewportHeight,
        int frameWidth,
        int frameHeight,
        out ContentViewportBounds bounds)
    {
        bounds = default;

        // A non-finite or non-positive viewport, or an empty frame, gives no bounds.
        if (!double.IsFinite(viewportWidth) ||
            !double.IsFinite(viewportHeight) ||
            viewportWidth <= 0 ||
            viewportHeight <= 0 ||
            frameWidth <= 0 ||
            frameHeight <= 0)
        {
            return false;
        }

        // Example: a 1000x500 viewport and a 1920x1080 frame give scale min(0.521, 0.463) = 0.463.
        // The frame is then drawn at 888.9x500 with offsetX 55.6 and offsetY 0.
        var scale = Math.Min(viewportWidth / frameWidth, viewportHeight / frameHeight);
        var renderedWidth = frameWidth * scale;
        var renderedHeight = frameHeight * scale;
        var offsetX = (viewportWidth - renderedWidth) * 0.5;
        var offsetY = (viewportHeight - renderedHeight) * 0.5;

        bounds = new ContentViewportBounds(offsetX, offsetY, renderedWidth, renderedHeight);
        return renderedWidth > 0 && renderedHeight > 0;
    }

    public static bool TryMapToNormalized(
        double pointerX,
        double pointerY,
        double viewportWidth,
        double viewportHeight,
        int frameWidth,
        int frameHeight,
        bool clampOutsideContent,
        out float normalizedX,
        out float normalizedY)
    {
        normalizedX = 0f;
        normalizedY = 0f;

        if (!double.IsFinite(pointerX) || !double.IsFinite(pointerY) ||
            !TryComputeUniformContentBounds(
                viewportWidth, viewportHeight, frameWidth, frameHeight, out var bounds))
        {
            return false;
        }

        var localX = pointerX - bounds.OffsetX;
        var localY = pointerY - bounds.OffsetY;

        if (!clampOutsideContent)
        {
            // A 0.001 tolerance keeps points lying exactly on an edge inside. When clamping is
            // requested, points outside the frame are pulled to the nearest edge.
            if (localX < -0.001 || localY < -0.001 ||
                localX > bounds.RenderedWidth + 0.001 ||
                localY > bounds.RenderedHeight + 0.001)
            {
                return false;
            }
        }

        // With the example above, pointer x 500 gives a local x of 444.4, and 444.4 / 888.9 = 0.5.
        var normX = localX / bounds.RenderedWidth;
        var normY = localY / bounds.RenderedHeight;

        normalizedX = (float)Math.Clamp(normX, 0d, 1d);
        normalizedY = (float)Math.Clamp(normY, 0d, 1d);
        return true;
    }
}
