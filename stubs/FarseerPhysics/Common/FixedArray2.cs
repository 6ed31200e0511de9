// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Two-element value array (manifold points).
#nullable disable

#region Using Statements
using System;
#endregion

namespace FarseerPhysics.Common
{
    public struct FixedArray2<T>
    {
        public T Value0;
        public T Value1;

        public T this[int Index]
        {
            get
            {
                CheckIndex(Index);
                return Index == 0 ? Value0 : Value1;
            }
            set
            {
                CheckIndex(Index);
                if (Index == 0)
                {
                    Value0 = value;
                }
                else
                {
                    Value1 = value;
                }
            }
        }

        private static void CheckIndex(int Index)
        {
            if (Index < 0 || Index > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(Index));
            }
        }
    }
}
