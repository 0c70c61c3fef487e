// Stand-in for the native SPECT/CT registration DLL and its C# wrapper (AlgorithCSWrapper.AlgorithWrapper).
using System;

namespace AlgorithCSWrapper
{
    public class AlgorithWrapper
    {
        private static long m_lastHandle = 0;

        public static IntPtr InitAlgorith(string strAlgorithName, string strParam, string strDllName)
        {
            return new IntPtr(System.Threading.Interlocked.Increment(ref m_lastHandle));
        }

        public static int Calculate(IntPtr handle, string strParFile, string strParam, int nFlag)
        {
            throw new NotImplementedException("AlgorithWrapper.Calculate waits for the registration algorithm stand-in");
        }

        public static void GetOutput(IntPtr handle, ref IntPtr buffer, ref int nLength)
        {
            throw new NotImplementedException("AlgorithWrapper.GetOutput waits for the registration algorithm stand-in");
        }

        public static bool UnloadAlgorith(IntPtr handle)
        {
            return true;
        }

        public static void UnloadDll()
        {
        }
    }
}
