/*
 * Names the four kinds of rectangle-based mark a shape can take.
 */
namespace LanmeTro {
    internal enum RectKind { Box, Ellipse, Highlight, Blur }
}
