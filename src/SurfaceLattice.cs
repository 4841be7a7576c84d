/*
 * Plain data holders for a lattice: one class describes a single tessellation cell with its
 * corners, centre, normal and per-side edge flags, the other carries a built mesh together with
 * its settings, timing and notes.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>One tessellation cell.</summary>
    public sealed class LatticeCell
    {
        public Vec3[] Corners;
        public int Sides;
        public int Index;
        public Vec3 Centre;
        public Vec3 Normal;
        public bool[] SideOnEdge;
        public bool Flat;
        public bool AtEdge => Sides == 0;
    }

    /// <summary>The lattice's geometry: points, normals and triangles.</summary>
    public sealed class LatticeMesh
    {
        public Vec3[] V;
        public Vec3[] N;
        public int[] T;
        public byte[] Kind;
        public LatticeLayout Layout;
        public int Frequency;
        public double CellSizeMm;
        public double Seconds;
        public string Phases;
        public string Note;
        internal SurfaceLattice.EdgeCurves Curves;
        public Func<Vec3, Vec3> OntoEdge;
        public int TriangleCount => T.Length / 3;
        /// <summary>
        /// The set is a copy of SurfaceLattice.Keys, so changing one mesh's set leaves the shared
        /// keys and other meshes alone.
        /// </summary>
        public HashSet<long> EdgeLines = new HashSet<long>(SurfaceLattice.Keys);
        public bool CellsAtEdges = true;
    }
}
