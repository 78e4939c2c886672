// Stand-in for the Microsoft CRM 4.0 SDK (Microsoft.Crm.Sdk, .Query, .Metadata), which can't be had
// here: the entity, property and value types that the project uses, with only the members it calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Crm.Sdk
{
    public abstract class BusinessEntity { }

    public class DynamicEntity : BusinessEntity
    {
        public string Name;
        public PropertyCollection Properties = new PropertyCollection();
        public DynamicEntity() { }
        public DynamicEntity(string name) { Name = name; }
    }

    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();
        public object this[string name] { get { return properties[name].Value; } }
        public int Count { get { return properties.Count; } }
        public void Add(Property property) { properties[property.Name] = property; }
        public void Remove(string name) { properties.Remove(name); }
        public bool Contains(string name) { return properties.ContainsKey(name); }
        public IEnumerator<Property> GetEnumerator() { return properties.Values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Property
    {
        public string Name;
        public object Value;
        public Property(string name, object value) { Name = name; Value = value; }
    }

    public class StringProperty : Property { public StringProperty(string name, string value) : base(name, value) { } }
    public class CrmNumberProperty : Property { public CrmNumberProperty(string name, CrmNumber value) : base(name, value) { } }
    public class CrmDateTimeProperty : Property { public CrmDateTimeProperty(string name, CrmDateTime value) : base(name, value) { } }
    public class CrmBooleanProperty : Property { public CrmBooleanProperty(string name, CrmBoolean value) : base(name, value) { } }
    public class LookupProperty : Property { public LookupProperty(string name, Lookup value) : base(name, value) { } }

    public static class CrmTypes
    {
        /// <summary>
        /// These factories return a plain Property, not the typed subclass such as StringProperty
        /// that the SDK's CrmTypes returns, so a type test on the result fails here.
        /// </summary>
        public static Property CreateStringProperty(string name, string value) { return new Property(name, value); }
        public static Property CreateKeyProperty(string name, Key value) { return new Property(name, value); }
        public static Property CreateLookupProperty(string name, Lookup value) { return new Property(name, value); }
        public static Property CreateOwnerProperty(string name, Owner value) { return new Property(name, value); }
        public static Property CreatePicklistProperty(string name, Picklist value) { return new Property(name, value); }
        public static Property CreateCrmNumberProperty(string name, CrmNumber value) { return new Property(name, value); }
        public static Property CreateCrmBooleanProperty(string name, CrmBoolean value) { return new Property(name, value); }
        public static Property CreateCrmMoneyProperty(string name, CrmMoney value) { return new Property(name, value); }
    }

    public class Key
    {
        public Guid Value;
        public Key(Guid value) { Value = value; }
    }

    public class Lookup
    {
        public string type;
        public string name;
        public Guid Value;
        public Lookup(string type, Guid value) { this.type = type; Value = value; }
    }

    public class Owner
    {
        public string type;
        public Guid Value;
    }

    public class Picklist
    {
        public int Value;
        public string name;
        public Picklist(int value) { Value = value; }
    }

    public class CrmNumber
    {
        public int Value;
        public CrmNumber(int value) { Value = value; }
    }

    public class CrmBoolean
    {
        public bool Value;
        public CrmBoolean(bool value) { Value = value; }
    }

    public class CrmMoney
    {
        public decimal Value;
        public CrmMoney(decimal value) { Value = value; }
    }

    public class CrmDateTime
    {
        public string Value;
        public static CrmDateTime FromUniversal(DateTime value) { return new CrmDateTime { Value = value.ToString("s") + "Z" }; }
    }

    public class CrmAuthenticationToken
    {
        public int AuthenticationType;
        public string OrganizationName;
        public Guid CallerId;
    }
}

namespace Microsoft.Crm.Sdk.Query
{
    public class ColumnSet
    {
        public string[] Attributes;
        public ColumnSet(params string[] attributes) { Attributes = attributes; }
    }
}

namespace Microsoft.Crm.Sdk.Metadata
{
    public enum AttributeType { Boolean, Customer, DateTime, Integer, Lookup, Memo, Money, Owner, PartyList, Picklist, PrimaryKey, String }

    public class CrmAttributeType
    {
        public AttributeType Value;
    }

    public class AttributeMetadata
    {
        public CrmAttributeType AttributeType;
    }
}
