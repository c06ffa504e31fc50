/*
 * Builds random alphanumeric codes from a shared cryptographic generator, either one at a time or
 * as a list, with an optional case change.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Solberen.Marketing.Helpers
{
    public static class RandomGenerator
    {
        public enum TransformType
        {
            None,
            ToUpper,
            ToLower
        }

        private static readonly RandomNumberGenerator rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// Uses rejection sampling so that every index is equally likely. For maxValue 62,
        /// uint.MaxValue % 62 is 3, so limit is 4294967292. The four top values are redrawn, and
        /// the remaining 4294967292 values split evenly into 62 residues. maxValue must be
        /// positive, because 0 divides by zero.
        /// </summary>
        private static int NextIndex(int maxValue)
        {
            var buffer = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)maxValue;
            uint value;
            do
            {
                rnd.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxValue);
        }

        public static string GenerateString(int stringLength, TransformType transformType=TransformType.None)
        {
            // The alphabet has 62 characters. ToUpper or ToLower folds the letters together, which
            // leaves only 36 distinct characters and lowers the randomness of each character.
            string _rngChars = "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            
            StringBuilder builder = new StringBuilder();
            // A zero or negative length gives an empty string.
            for (int i = 0; i < stringLength; i++)
            {
                builder.Append(_rngChars[NextIndex(_rngChars.Length)]);
            }

            var outputString = builder.ToString();
         
            switch (transformType)
            {
                case TransformType.None:
                    break;
                case TransformType.ToUpper:
                    // Parameterless ToUpper and ToLower use the current culture.
                    outputString=outputString.ToUpper();
                    break;
                case TransformType.ToLower:
                    outputString=outputString.ToLower();
                    break;
            }
         
            return outputString;
        }
        
        /// <summary>
        /// Codes are drawn independently, so the list can contain duplicates. A negative
        /// stringCount throws in the List constructor.
        /// </summary>
        public static List<string> GenerateStringList(int stringLength, int stringCount, TransformType transformType=TransformType.None)
        {
            
            var outputList=new List<string>(stringCount);
            
            for (var i = 0; i < stringCount; i++)
            {
                outputList.Add(GenerateString(stringLength, transformType));
            }

            return outputList;
        }
    }
}
