/*
 * Lists the editor's tools, one per drawing, selection or crop mode.
 */
namespace LanmeTro {
    internal enum ToolKind { Select, Arrow, Line, Box, Ellipse, Text, Step, Highlight, Blur, Crop }
}
