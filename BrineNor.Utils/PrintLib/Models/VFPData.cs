/*
 * Root type that XmlSerializer fills with every gdi element of the document.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrineNor.Utils.PrintLib.Models
{
    //klasa do deserializacji
    public class VFPData
    {
        [XmlElement("gdi")]
        public List<frxObj> lista;
    }
}
