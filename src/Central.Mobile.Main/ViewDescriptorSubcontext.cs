/*
 * Base for the extra key that separates view descriptors sharing an Id. Two subcontexts are equal
 * under == and Equals when both are null, or when they have the same runtime type and the subclass
 * Compare agrees; GetHashCode defers to the subclass GetHash.
 */
namespace Central.Mobile.Main
{
    public abstract class ViewDescriptorSubcontext
    {
        protected ViewDescriptorSubcontext()
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ViewDescriptorSubcontext other && this == other;
        }

        public static bool operator ==(ViewDescriptorSubcontext a, ViewDescriptorSubcontext b)
        {
            // The casts to object keep these null and reference checks from calling this operator
            // again.
            if ((object)a == (object)b)
            {
                return true;
            }

            if (((object)a == null && (object)b != null) || ((object)a != null && (object)b == null))
            {
                return false;
            }

            return a.GetType() == b.GetType() && a.Compare(b);
        }

        public static bool operator !=(ViewDescriptorSubcontext a, ViewDescriptorSubcontext b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return GetHash();
        }

        protected abstract bool Compare(ViewDescriptorSubcontext other);

        protected abstract int GetHash();
    }
}
