// The member attributes of this format are declared in TubeContracts.Serialization.Attributes;
// their users name them under JalbeNix.Serialization.Xml, so they are visible project-wide.
global using XmlSerializeNonPublicAttribute = TubeContracts.Serialization.Attributes.XmlSerializeNonPublicAttribute;
