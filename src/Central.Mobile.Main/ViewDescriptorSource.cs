/*
 * Base for any type that produces a list of view descriptors; the KnownType attributes let
 * DataContract serialisation round-trip the listed subclasses through this base type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Central.Mobile.Main
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(ViewDescriptorChecklistQuestionSource))]
    [KnownType(typeof(ViewDescriptorSubcontextSource))]
    [KnownType(typeof(ViewDescriptorRaisedBySource))]
    public abstract class ViewDescriptorSource
    {
        public abstract List<ViewDescriptor> GetDescriptors();
    }
}
