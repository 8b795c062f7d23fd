using System.Runtime.Serialization;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// An ISV package that is locked against updating, kept by IgnoreList as JSON.
    /// </summary>
    [DataContract(Name = "ISVComponent")]
    class ISVComponent
    {
        public ISVComponent(string id, string description)
        {
            Id = id;
            Description = description;
        }

        [DataMember(Name = "Id")]
        public string Id { get; set; }

        [DataMember(Name = "Description")]
        public string Description { get; set; }
    }
}
