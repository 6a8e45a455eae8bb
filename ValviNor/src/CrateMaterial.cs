/*
 * Pairs a texture name with a four-component color.
 */
using System.Numerics;

namespace ValviNor;

sealed record CrateMaterial(string Texture, Vector4 Color);
