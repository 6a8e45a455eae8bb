/*
 * Places a marker for an off-screen world point on a rectangle inset 66 pixels from the left and
 * right sides and 82 from the top and bottom. It returns the screen position and a unit arrow
 * direction from the center. The point is transformed by a 16-element matrix and projected onto
 * the rectangle along its direction from the screen center. Once its bearing passes 60 degrees,
 * the marker is eased along the perimeter toward a bottom-edge spot set by the reverse bearing.
 */
using System.Drawing;
using System.Numerics;

namespace ValviNor;

// Screen-edge position and arrow for an off-screen point. Behind the viewer the marker slides
// smoothly along the edge ring instead of snapping.
static class EdgeMarker
{
  internal static (PointF Position, Vector2 Direction)? Locate(
    Vector3 p,
    float[] m,
    int width,
    int height)
  {
    // Null means draw nothing: the viewport is too small, the matrix is too short, or a value
    // below is not finite.
    if (width < 2 || height < 2 || m.Length < 16) return null;
    var cameraZ = p.X * m[2] + p.Y * m[6] + p.Z * m[10] + m[14];
    var cameraX = p.X * m[0] + p.Y * m[4] + p.Z * m[8] + m[12];
    var cameraY = p.X * m[1] + p.Y * m[5] + p.Z * m[9] + m[13];
    var center = new Vector2(width / 2f, height / 2f);
    var relativeX = cameraX - cameraZ * .5f;
    var relativeY = cameraY - cameraZ * .5f;
    var ndc = new Vector2(relativeX * width, relativeY * height);

    if (!float.IsFinite(ndc.X) || !float.IsFinite(ndc.Y) || !float.IsFinite(cameraZ)) return null;

    var halfWidth = Math.Max(1, width / 2f - 66);
    var halfHeight = Math.Max(1, height / 2f - 82);
    // A point exactly at the center falls back to pointing right, so Normalize never receives a
    // zero vector.
    var axis = ndc.LengthSquared() < .001f ? Vector2.UnitX : Vector2.Normalize(ndc);
    // Takes the smaller of the scales that reach a vertical or a horizontal side, so the ray stops
    // at the first side it hits.
    var scale = Math.Min(
      Math.Abs(axis.X) > .0001f ? halfWidth / Math.Abs(axis.X) : float.MaxValue,
      Math.Abs(axis.Y) > .0001f ? halfHeight / Math.Abs(axis.Y) : float.MaxValue);
    var edge = axis * scale;
    var bearing = MathF.Atan2(relativeX, cameraZ);
    // Ramps from 0 at a 60 degree bearing to 1 at 120 degrees; at 90 degrees it is 0.5.
    var behind = Math.Clamp((MathF.Abs(bearing) - MathF.PI / 3) / (MathF.PI / 3), 0, 1);

    if (behind > 0)
    {
      // Perimeter distance starts at the top of the right side and runs down the right, right to
      // left along the bottom, up the left, then left to right along the top.
      var perimeter = 4 * (halfWidth + halfHeight);
      float startDistance;

      if (Math.Abs(edge.X - halfWidth) < .01f) startDistance = edge.Y + halfHeight;
      else if (Math.Abs(edge.Y - halfHeight) < .01f) startDistance = 2 * halfHeight + halfWidth - edge.X;
      else if (Math.Abs(edge.X + halfWidth) < .01f) startDistance = 2 * halfHeight + 2 * halfWidth + halfHeight -
                                                                    edge.Y;
      else startDistance = 4 * halfHeight + 2 * halfWidth + edge.X + halfWidth;

      var reverseBearing = MathF.Atan2(relativeX, Math.Max(.001f, -cameraZ));
      var reverseX = halfWidth * Math.Clamp(reverseBearing / (MathF.PI / 2), -1, 1);
      var reverseDistance = 2 * halfHeight + halfWidth - reverseX;
      // Positive relativeX moves forward along the perimeter and negative moves backward, each
      // wrapped into one lap.
      var shortestTravel = relativeX >= 0
        ? (float)((reverseDistance - startDistance + perimeter) % perimeter)
        : -(float)((startDistance - reverseDistance + perimeter) % perimeter);
      // Smoothstep easing: 0.5 stays 0.5 and 0.25 becomes 0.15625.
      behind = behind * behind * (3 - 2 * behind);
      // The double modulo keeps the result in [0, perimeter) even when travel is negative.
      var distance = (float)(
        ((startDistance + shortestTravel * behind) % perimeter + perimeter) % perimeter);

      edge = distance <= 2 * halfHeight ? new Vector2(halfWidth, -halfHeight + distance) :
        distance <= 2 * halfHeight + 2 * halfWidth
          ?
          new Vector2(halfWidth - (distance - 2 * halfHeight), halfHeight) :
        distance <= 4 * halfHeight + 2 * halfWidth
          ? new Vector2(-halfWidth, halfHeight - (distance - 2 * halfHeight - 2 * halfWidth))
          : new Vector2(
            -halfWidth + (distance - 4 * halfHeight - 2 * halfWidth),
            -halfHeight);

      axis = Vector2.Normalize(edge);
    }

    var position = new PointF(width / 2f + edge.X, height / 2f + edge.Y);

    return (position, axis);
  }
}
