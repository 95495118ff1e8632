/*
 * Serialisable pair of sources for a detail view; IsReference keeps shared object references
 * intact during serialisation.
 */
using System.Runtime.Serialization;

namespace Central.Mobile.Main.Ui {
    [DataContract(IsReference = true)]
    public class DetailViewDescriptor {
        [DataMember]
        public DataSourceSource DataSourceSource { get; set; }

        [DataMember]
        public ViewDescriptorSource ViewDescriptorSource { get; set; }
    }
}
