/*
 * A label and how many visible nodes carry it.
 */
namespace GALREVAN.Framework.Entities
{
    public class LabelsObj
    {
        public string Label { get; set; }
        public int Count { get; set; }
    }
}
