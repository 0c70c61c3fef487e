// Stand-in for the native SPECT/CT registration DLL and its C# wrapper (AlgorithCSWrapper.AlgorithWrapper).
// It registers plainly: the NM-to-CT translation between the centroids of the hot objects in the two raw
// float32 volumes named in the .par input file, with an identity rotation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlgorithCSWrapper
{
    public class AlgorithWrapper
    {
        private const int OutputFloats = 16;
        private static long m_lastHandle = 0;
        private static readonly Dictionary<IntPtr, IntPtr> m_outputs = new Dictionary<IntPtr, IntPtr>();

        public static IntPtr InitAlgorith(string strAlgorithName, string strParam, string strDllName)
        {
            return new IntPtr(Interlocked.Increment(ref m_lastHandle));
        }

        /// <summary>0 when the row-major 4x4 NM-to-CT matrix is ready; 1 for an unreadable .par, 2 for a missing or short volume.</summary>
        public static int Calculate(IntPtr handle, string strParFile, string strParam, int nFlag)
        {
            Dictionary<string, string> par = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(strParFile))
                {
                    int keyEnd = line.IndexOf(":=");
                    if (keyEnd > 0)
                    {
                        par[line.Substring(0, keyEnd).Trim()] = line.Substring(keyEnd + 2).Split(';')[0].Trim();
                    }
                }
            }
            catch (Exception)
            {
                return 1;
            }

            double[] ctCentroid = Centroid(par, "CT");
            double[] nmCentroid = Centroid(par, "SPECT");
            if (ctCentroid == null || nmCentroid == null)
            {
                return 2;
            }
            float[] matrix = new float[OutputFloats];
            for (int axis = 0; axis < 3; axis++)
            {
                matrix[axis * 5] = 1f;
                matrix[axis * 4 + 3] = (float)(ctCentroid[axis] - nmCentroid[axis]);
            }
            matrix[15] = 1f;
            lock (m_outputs)
            {
                if (!m_outputs.TryGetValue(handle, out IntPtr buffer))
                {
                    buffer = Marshal.AllocHGlobal(OutputFloats * sizeof(float));
                    m_outputs[handle] = buffer;
                }
                Marshal.Copy(matrix, 0, buffer, OutputFloats);
            }
            return 0;
        }

        /// <summary>
        /// The centroid of the hot object in patient mm of the volume whose keys start with prefix: voxel offsets from
        /// its position, the volume centre, each voxel weighted by how far it lies above the midpoint between the
        /// volume's minimum and maximum, and not at all below it.
        /// </summary>
        private static double[] Centroid(Dictionary<string, string> par, string prefix)
        {
            try
            {
                int[] dims = { Convert.ToInt32(par[prefix + "XDimSize"]), Convert.ToInt32(par[prefix + "YDimSize"]), Convert.ToInt32(par[prefix + "Frames"]) };
                double[] spacing = { Convert.ToDouble(par[prefix + "PixelSizex"], CultureInfo.InvariantCulture), Convert.ToDouble(par[prefix + "PixelSizey"], CultureInfo.InvariantCulture), Convert.ToDouble(par[prefix + "PixelSizez"], CultureInfo.InvariantCulture) };
                double[] position = { Convert.ToDouble(par[prefix + "Positionx"], CultureInfo.InvariantCulture), Convert.ToDouble(par[prefix + "Positiony"], CultureInfo.InvariantCulture), Convert.ToDouble(par[prefix + "Positionz"], CultureInfo.InvariantCulture) };
                byte[] bytes = File.ReadAllBytes(par[prefix + "FileName"]);
                int offset = Convert.ToInt32(par[prefix + "DataOffSet"]);
                float[] volume = new float[dims[0] * dims[1] * dims[2]];
                if (bytes.Length < offset + volume.Length * sizeof(float))
                {
                    return null;
                }
                Buffer.BlockCopy(bytes, offset, volume, 0, volume.Length * sizeof(float));

                float minimum = volume.Length == 0 ? 0f : float.MaxValue;
                float maximum = volume.Length == 0 ? 0f : float.MinValue;
                foreach (float value in volume)
                {
                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                }
                double midpoint = (minimum + (double)maximum) / 2;
                double total = 0;
                double[] sums = new double[3];
                for (int i = 0; i < volume.Length; i++)
                {
                    int[] index = { i % dims[0], i / dims[0] % dims[1], i / (dims[0] * dims[1]) };
                    double weight = Math.Max(0, volume[i] - midpoint);
                    total += weight;
                    for (int axis = 0; axis < 3; axis++)
                    {
                        sums[axis] += weight * (index[axis] - (dims[axis] - 1) / 2.0) * spacing[axis];
                    }
                }
                double[] centroid = new double[3];
                for (int axis = 0; axis < 3; axis++)
                {
                    centroid[axis] = position[axis] + (total > 0 ? sums[axis] / total : 0);
                }
                return centroid;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The 16 floats of the last Calculate on this handle; length 64, or 0 when there is none.</summary>
        public static void GetOutput(IntPtr handle, ref IntPtr buffer, ref int nLength)
        {
            lock (m_outputs)
            {
                bool bReady = m_outputs.TryGetValue(handle, out buffer);
                nLength = bReady ? OutputFloats * sizeof(float) : 0;
            }
        }

        public static bool UnloadAlgorith(IntPtr handle)
        {
            lock (m_outputs)
            {
                if (m_outputs.TryGetValue(handle, out IntPtr buffer))
                {
                    Marshal.FreeHGlobal(buffer);
                    m_outputs.Remove(handle);
                }
            }
            return true;
        }

        public static void UnloadDll()
        {
        }
    }
}
