/*
 * A subcontext keyed only by a string name, compared by equality and hashed from the name. The
 * cast in Compare relies on the base == operator having already matched both runtime types.
 */
namespace Central.Mobile.Main
{
    public class NameViewDescriptorSubcontext : ViewDescriptorSubcontext
    {
        public NameViewDescriptorSubcontext(string name)
        {
            Name = name;
        }

        public string Name { get; }

        protected override bool Compare(ViewDescriptorSubcontext other)
        {
            var o = (NameViewDescriptorSubcontext)other;
            return Name == o.Name;
        }

        protected override int GetHash()
        {
            return Name.GetHashCode();
        }
    }
}
