// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Two-element value array (manifold points).

namespace FarseerPhysics.Common
{
    public struct FixedArray2<T>
    {
        public T Value0;
        public T Value1;

        public T this[int Index]
        {
            get { return Index == 0 ? Value0 : Value1; }
            set
            {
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
    }
}
