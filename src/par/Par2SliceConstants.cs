/*
 * Builds once, in the static constructor, a table of GaloisMath.G16.InverseLog(k) for each k from
 * 0 to 65535 not divisible by 3, 5, 17 or 257, and serves entries by index through Get.
 */
namespace NntpApp.par
{
    public class Par2SliceConstants
    {
        private static int[] Constants;

        private Par2SliceConstants()
        {
        }

        static Par2SliceConstants()
        {
            SetupConstantTable();
        }

        public static int Get(int n)
        {
            return Constants[n];
        }

        private static void SetupConstantTable()
        {
            Constants = new int[32768];

            int cnt = 0;
            GaloisMath gm = GaloisMath.G16;

            for (int k = 0; k < 65536; k++)
            {
                if (IsValidConstant(k))
                {
                    Constants[cnt++] = gm.InverseLog(k);
                }
            }
        }

        private static bool IsValidConstant(int n)
        {
            // 3·5·17·257 = 65535, so exactly φ(65535) = 32768 values pass, filling the array.
            return ((n % 3) != 0) && ((n % 5) != 0) && ((n % 17) != 0) && ((n % 257) != 0);

        }
    }
}
