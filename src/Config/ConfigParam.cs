/*
 * XML-bound settings: a debug-log switch, an effect flag, and item names that other code compares
 * by exact string equality with the player's items.
 */
using System.Xml.Serialization;

namespace DeflectiveArmor
{
    public class ConfigParam
    {
        [XmlElement(ElementName = "DebugOutput")]
        public bool DebugOutput { get; set; }

        [XmlElement(ElementName = "Armor")]
        public string Armor { get; set; }

        [XmlElement(ElementName = "Head")]
        public string Head { get; set; }

        [XmlElement(ElementName = "Legs")]
        public string Legs { get; set; }

        [XmlElement(ElementName = "Gloves")]
        public string Gloves { get; set; }

        [XmlElement(ElementName = "Cape")]
        public string Cape { get; set; }

        [XmlElement(ElementName = "Bow")]
        public string Bow { get; set; }

        /// <summary>
        /// Arrows and Bolt are only used by the inventory check, not by the mission effects.
        /// </summary>
        [XmlElement(ElementName = "Arrows")]
        public string Arrows { get; set; }

        [XmlElement(ElementName = "Grapple")]
        public string Grapple { get; set; }

        [XmlElement(ElementName = "Bolt")]
        public string Bolt { get; set; }

        [XmlElement(ElementName = "Sword")]
        public string Sword { get; set; }

        [XmlElement(ElementName = "Dagger")]
        public string Dagger { get; set; }

        /// <summary>
        /// Only logged after loading.
        /// </summary>
        [XmlElement(ElementName = "Effect")]
        public bool Effect { get; set; }
    }
}
