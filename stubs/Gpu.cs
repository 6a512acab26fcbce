// Stands in for Unity's GPU compute. There is no GPU here, so the project's own HLSL .compute file
// is rewritten into C#, compiled once per source text with Roslyn, and each kernel runs on the CPU
// once for every thread id of the dispatch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Hlsl;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace UnityEngine
{
    public class ComputeBuffer
    {
        internal byte[] bytes;
        public int count { get; }

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            bytes = new byte[count * stride];
        }

        public void SetData(Array data) => Copy(data, true);
        public void GetData(Array data) => Copy(data, false);
        public void Release() => bytes = null;
        public bool IsValid() => bytes != null;

        void Copy(Array data, bool into)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // Copies only as many bytes as both sides hold and ignores a size mismatch, unlike
                // Unity, which raises an error for data past the buffer's end.
                int length = Math.Min(bytes.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()));
                if (into) Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, length);
                else Marshal.Copy(bytes, 0, handle.AddrOfPinnedObject(), length);
            }
            finally { handle.Free(); }
        }
    }

    public class ComputeShader : Object
    {
        static readonly Dictionary<string, Type> compiled = new Dictionary<string, Type>();
        readonly object program;
        readonly List<string> kernels;
        readonly List<(Action<uint3> run, numthreads threads)> entries;
        readonly List<Dictionary<string, ComputeBuffer>> buffers;

        public ComputeShader(string source)
        {
            kernels = Regex.Matches(source, @"#pragma\s+kernel\s+(\w+)").Select(m => m.Groups[1].Value).ToList();
            buffers = kernels.Select(_ => new Dictionary<string, ComputeBuffer>()).ToList();
            if (!compiled.TryGetValue(source, out Type type)) compiled[source] = type = Compile(source);
            program = Activator.CreateInstance(type);
            entries = kernels.Select(k => type.GetMethod(k))
                .Select(m => (m.CreateDelegate<Action<uint3>>(program), m.GetCustomAttribute<numthreads>())).ToList();
        }

        /// <summary>
        /// An unknown name gives −1 here, unlike Unity, which throws.
        /// </summary>
        public int FindKernel(string name) => kernels.IndexOf(name);
        public void SetBuffer(int kernel, string name, ComputeBuffer buffer) => buffers[kernel][name] = buffer;
        public void SetFloat(string name, float value) => Global(name)?.SetValue(program, value);
        public void SetInt(string name, int value) => Global(name)?.SetValue(program, value);

        // A Vector4 is narrowed to the global's own width.
        public void SetVector(string name, Vector4 v)
        {
            FieldInfo field = Global(name);
            field?.SetValue(program, field.FieldType == typeof(float2) ? new float2(v.x, v.y) : new float4(v.x, v.y, v.z, v.w));
        }

        public void Dispatch(int kernel, int groupsX, int groupsY, int groupsZ)
        {
            foreach (var (name, buffer) in buffers[kernel])
            {
                FieldInfo field = Global(name);
                field.SetValue(program, Activator.CreateInstance(field.FieldType, buffer));
            }
            var (run, threads) = entries[kernel];
            // Threads run one at a time, x varying fastest, each finishing before the next starts,
            // unlike a GPU, where they run concurrently; an Interlocked call here is a plain read
            // and write.
            for (uint z = 0; z < groupsZ * threads.z; z++)
                for (uint y = 0; y < groupsY * threads.y; y++)
                    for (uint x = 0; x < groupsX * threads.x; x++)
                        run(new uint3(x, y, z));
        }

        FieldInfo Global(string name) => program.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Only the subset of HLSL the kernels use is translated, by regular expressions, unlike
        /// Unity's shader compiler; source outside it can fail to compile, and the error lines are
        /// thrown from the constructor.
        /// </summary>
        static Type Compile(string hlsl)
        {
            string cs = Regex.Replace(hlsl, @"^\s*#pragma.*$", "", RegexOptions.Multiline);
            cs = Regex.Replace(cs, @":\s*SV_\w+", "");
            cs = Regex.Replace(cs, @"(?<![\w.])((?:float|int|uint)[234])\(", "new $1(");
            cs = Regex.Replace(cs, @"(?<![\w.])(\d+\.\d+)(?![\d.fF])", "$1f");
            cs = cs.Replace("static const", "const");
            cs = Regex.Replace(cs, @"struct\s+\w+\s*\{[^}]*\}", m => Regex.Replace(m.Value, @"(\w+\s+\w+\s*;)", "public $1"));
            cs = Regex.Replace(cs, @"(Interlocked\w+)\(([^,]+),(.*),\s*(\w+)\)", "$1(ref $2,$3, out $4)");
            string code = "using Hlsl; using static Hlsl.Intrinsics; public class Program {\n" + cs.Replace("void ", "public void ") + "\n}";

            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Append(typeof(ComputeShader).Assembly.Location).Distinct().Select(p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create("Kernels", new[] { CSharpSyntaxTree.ParseText(code) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
            using var image = new MemoryStream();
            var result = compilation.Emit(image);
            if (!result.Success)
                throw new InvalidOperationException(string.Join("\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
            return Assembly.Load(image.ToArray()).GetType("Program");
        }
    }
}

// The HLSL types and intrinsics that the project's kernels use.
namespace Hlsl
{
    public class numthreads : Attribute
    {
        public readonly uint x, y, z;
        public numthreads(uint x, uint y, uint z) { this.x = x; this.y = y; this.z = z; }
    }

    public class RWStructuredBuffer<T> where T : unmanaged
    {
        readonly byte[] bytes;
        public RWStructuredBuffer(UnityEngine.ComputeBuffer buffer) => bytes = buffer.bytes;
        public ref T this[int i] => ref Unsafe.As<byte, T>(ref bytes[i * Unsafe.SizeOf<T>()]);
    }

    public struct uint3
    {
        public uint x, y, z;
        public uint3(uint x, uint y, uint z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator *(float s, float2 a) => a * s;
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
    }

    public static class Intrinsics
    {
        public static float abs(float a) => Math.Abs(a);
        public static float max(float a, float b) => Math.Max(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static float clamp(float a, float lo, float hi) => Math.Min(Math.Max(a, lo), hi);
        public static float floor(float a) => MathF.Floor(a);
        public static float fmod(float a, float b) => a % b;
        public static float sqrt(float a) => MathF.Sqrt(a);
        public static float sin(float a) => MathF.Sin(a);
        public static float cos(float a) => MathF.Cos(a);
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float length(float2 a) => MathF.Sqrt(dot(a, a));
        public static float2 normalize(float2 a) => a / length(a);
        public static float2 lerp(float2 a, float2 b, float t) => a + (b - a) * t;
        public static void InterlockedExchange(ref int dest, int value, out int original)
        {
            original = dest;
            dest = value;
        }
    }
}
