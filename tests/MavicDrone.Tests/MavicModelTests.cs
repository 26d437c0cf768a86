/*
 * Checks the model reader on text held in memory. A good file fills the part list and the marker
 * map, and the reader returns its vertex count and bounds. Each malformed file throws
 * FormatException and leaves both collections untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MavicDrone.Drone;
using UnityEngine;
using Xunit;

namespace MavicDrone.Tests
{
    public class MavicModelTests
    {
        /// <summary>
        /// Passes the text as UTF-8 bytes under a fixed file name, so every test goes through the
        /// same byte-level entry point.
        /// </summary>
        static int Read(string text, List<MavicModel.Part> parts, Dictionary<string, Vector3> markers, out Vector3 min, out Vector3 max) =>
            MavicModel.ReadMesh("test.mavmesh", Encoding.UTF8.GetBytes(text), "Test ", parts, markers, out min, out max);

        [Fact]
        public void ReadsPartsMarkersAndBoundsOfAModelFile()
        {
            string text = "mavmesh 1\n# a small drone\nmarker payload 0 -0.05 0\n" +
                "part body body 0 0 0 0 1 0 0 0\nv -0.1 0 -0.1 0 0\nv 0.1 0 -0.1 1 0\nv 0 0.05 0.1 0.5 1\nt 0 1 2\n" +
                "part rotor1 body 0.15 0.02 0.15 0 1 0 -1 0.1\nv -0.1 0 0 0 0\nv 0.1 0 0 1 0\nv 0 0 0.01 0 1\nt 0 2 1\n";
            var parts = new List<MavicModel.Part>();
            var markers = new Dictionary<string, Vector3>();
            // Each part has three vertices, so the count is 6.
            Assert.Equal(6, Read(text, parts, markers, out var min, out var max));
            Assert.Equal(new[] { "body", "rotor1" }, parts.ConvertAll(p => p.Name));
            Assert.Equal(new Vector3(0.15f, 0.02f, 0.15f), parts[1].Pivot);
            Assert.Equal(-1f, parts[1].Spin);
            Assert.Equal(3, parts[1].Mesh.vertexCount);
            Assert.Equal(new Vector3(0f, -0.05f, 0f), markers["payload"]);
            Assert.Equal(new Vector3(-0.1f, 0f, -0.1f), min);          // bounds take each part's pivot
            // The rotor's vertices span x -0.1..0.1 and z 0..0.01. Moved by its pivot (0.15, 0.02,
            // 0.15), they reach x 0.25 and z 0.16, while the body's top vertex gives y 0.05.
            Assert.Equal(new Vector3(0.25f, 0.05f, 0.16f), max);
        }

        [Fact]
        public void ABadFileThrowsAndAddsNothing()
        {
            var parts = new List<MavicModel.Part>();
            var markers = new Dictionary<string, Vector3>();
            Assert.Throws<FormatException>(() => Read("obj 1\n", parts, markers, out _, out _));
            // A vertex before any part fails, and so does a triangle that points past its part's
            // only vertex.
            Assert.Throws<FormatException>(() => Read("mavmesh 1\nv 0 0 0 0 0\n", parts, markers, out _, out _));
            Assert.Throws<FormatException>(() => Read("mavmesh 1\npart a body 0 0 0 0 1 0 1 0\nv 0 0 0 0 0\nt 0 1 2\n", parts, markers, out _, out _));
            // The marker here is well formed and is read before the empty part fails, yet the map
            // stays empty, so the reader adds nothing unless the whole file parses.
            Assert.Throws<FormatException>(() => Read("mavmesh 1\nmarker m 0 0 0\npart a body 0 0 0 0 1 0 1 0\n", parts, markers, out _, out _));
            Assert.Empty(parts);
            Assert.Empty(markers);
            Assert.Throws<FileNotFoundException>(() => MavicModel.ReadMeshFile("mun_none.mavmesh", "", parts, markers, out _, out _));
        }
    }
}
