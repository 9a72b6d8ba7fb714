// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Vertex and index buffers keep what is written to their streams.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>
    /// Buffers keep what is written in plain lists: Map clears them and sets how much may be
    /// written, the streams append only while mapped and throw once the mapped size would be
    /// passed, and DrawContext reads the lists after Unmap.
    /// </summary>
    public enum VertexFormatBits
    {
        PositionColored
    }

    public enum PrimitiveType
    {
        /// <summary>
        /// Only triangle lists in this stub; Revit also offers point and line lists.
        /// </summary>
        TriangleList
    }

    public class VertexFormat : IDisposable
    {
        public VertexFormat(VertexFormatBits bits) { Bits = bits; }
        internal VertexFormatBits Bits { get; }
        /// <summary>
        /// Does nothing in this stub, while Revit's Dispose releases the native format.
        /// </summary>
        public void Dispose() { }
    }

    public class EffectInstance : IDisposable
    {
        public EffectInstance(VertexFormatBits bits) { Bits = bits; }
        internal VertexFormatBits Bits { get; }
        public void Dispose() { }
    }

    public class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color)
        {
            Position = position;
            Color = color;
        }

        public XYZ Position { get; set; }
        public ColorWithTransparency Color { get; set; }

        // Three floats of position and one packed colour.
        public static int GetSizeInFloats() => 4;
    }

    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2)
        {
            Index0 = index0; Index1 = index1; Index2 = index2;
        }

        public int Index0 { get; set; }
        public int Index1 { get; set; }
        public int Index2 { get; set; }
    }

    public class VertexStreamPositionColored
    {
        private readonly VertexBuffer _buffer;
        internal VertexStreamPositionColored(VertexBuffer buffer) { _buffer = buffer; }

        public void AddVertex(VertexPositionColored vertex)
        {
            if (!_buffer.IsMapped)
                throw new InvalidOperationException("The vertex buffer is not mapped.");
            if ((_buffer.Vertices.Count + 1) * VertexPositionColored.GetSizeInFloats() > _buffer.MappedSizeInFloats)
                throw new InvalidOperationException("The vertex stream is full.");
            _buffer.Vertices.Add(vertex);
        }
    }

    public class IndexStreamTriangle
    {
        private readonly IndexBuffer _buffer;
        internal IndexStreamTriangle(IndexBuffer buffer) { _buffer = buffer; }

        public void AddTriangle(IndexTriangle triangle)
        {
            if (!_buffer.IsMapped)
                throw new InvalidOperationException("The index buffer is not mapped.");
            if (_buffer.Indices.Count + 3 > _buffer.MappedSize)
                throw new InvalidOperationException("The index stream is full.");
            _buffer.Indices.Add(triangle.Index0);
            _buffer.Indices.Add(triangle.Index1);
            _buffer.Indices.Add(triangle.Index2);
        }
    }

    public class VertexBuffer : IDisposable
    {
        private readonly int _sizeInFloats;

        public VertexBuffer(int sizeInFloats) { _sizeInFloats = sizeInFloats; }

        internal List<VertexPositionColored> Vertices { get; } = new List<VertexPositionColored>();
        internal bool IsMapped { get; private set; }
        internal int MappedSizeInFloats { get; private set; }

        public void Map(int sizeInFloats)
        {
            if (sizeInFloats > _sizeInFloats)
                throw new ArgumentException("Map size exceeds the buffer size.");
            Vertices.Clear();
            MappedSizeInFloats = sizeInFloats;
            IsMapped = true;
        }

        public void Unmap() { IsMapped = false; }

        public void Dispose() { Vertices.Clear(); IsMapped = false; }

        public VertexStreamPositionColored GetVertexStreamPositionColored()
        {
            if (!IsMapped)
                throw new InvalidOperationException("The vertex buffer is not mapped.");
            return new VertexStreamPositionColored(this);
        }
    }

    public class IndexBuffer : IDisposable
    {
        private readonly int _sizeInIndices;

        public IndexBuffer(int sizeInIndices) { _sizeInIndices = sizeInIndices; }

        internal List<int> Indices { get; } = new List<int>();
        internal bool IsMapped { get; private set; }
        internal int MappedSize { get; private set; }

        public void Map(int sizeInIndices)
        {
            if (sizeInIndices > _sizeInIndices)
                throw new ArgumentException("Map size exceeds the buffer size.");
            Indices.Clear();
            MappedSize = sizeInIndices;
            IsMapped = true;
        }

        public void Unmap() { IsMapped = false; }

        public void Dispose() { Indices.Clear(); IsMapped = false; }

        public IndexStreamTriangle GetIndexStreamTriangle()
        {
            if (!IsMapped)
                throw new InvalidOperationException("The index buffer is not mapped.");
            return new IndexStreamTriangle(this);
        }
    }
}
