// Stand-in for Autodesk's Revit API (RevitAPI.dll): parameters, definitions, shared-parameter files and bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        internal ForgeTypeId DataType = SpecTypeId.String.Text;
        internal ForgeTypeId GroupTypeId = new ForgeTypeId();

        public string Name { get; internal set; }
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition() { }
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool Visible => true;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition() { }
        public Guid GUID { get; internal set; }
        public DefinitionGroup OwnerGroup { get; internal set; }
        public string Description { get; internal set; } = "";
        public bool Visible { get; internal set; } = true;
    }

    public class ParameterElement : Element
    {
        internal ParameterElement(string name) : base(BuiltInCategory.INVALID, name) { }
        internal InternalDefinition Definition;
        public InternalDefinition GetDefinition() => Definition;
    }

    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement(string name, Guid guid) : base(name) { GuidValue = guid; }
        public Guid GuidValue { get; }
    }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition, object value, bool isReadOnly)
        {
            Element = element;
            Definition = definition;
            _value = value;
            IsReadOnly = isReadOnly;
        }

        public Definition Definition { get; }
        public Element Element { get; }
        public bool IsReadOnly { get; }
        public StorageType StorageType => SpecTypeId.StorageOf(Definition.GetDataType());
        public bool HasValue => _value != null;
        public bool IsShared => GUIDOrNull != null;
        public Guid GUID => GUIDOrNull ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not shared.");
        internal Guid? GUIDOrNull => (Element.Document?.GetElement(Id) as SharedParameterElement)?.GuidValue;

        public ElementId Id => Definition is InternalDefinition d
            ? (d.BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(d.BuiltInParameter) : d.Id)
            : ElementId.InvalidElementId;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            if (_value == null) return null;
            if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return (int)_value != 0 ? "Yes" : "No";
            if (_value is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (_value is ElementId id) return Element.Document?.GetElement(id)?.Name;
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        /// <summary>Only for values (numbers, yes/no), as in Revit; text goes through Set(string).</summary>
        public bool SetValueString(string valueString)
        {
            var s = (valueString ?? "").Trim();
            if (StorageType == StorageType.Double &&
                (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ||
                 double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d)))
                return Set(d);
            if (StorageType == StorageType.Integer && Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
            {
                if (s.Equals("Yes", StringComparison.OrdinalIgnoreCase)) return Set(1);
                if (s.Equals("No", StringComparison.OrdinalIgnoreCase)) return Set(0);
            }
            if (StorageType == StorageType.Integer && int.TryParse(s, out var i)) return Set(i);
            return false;
        }

        private bool SetValue(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            Element.Document?.EnsureModifiable();
            if (type != StorageType) return false;
            if (type == StorageType.Integer && Definition.GetDataType() == SpecTypeId.Boolean.YesNo && (int)value != 0 && (int)value != 1)
                return false;
            var before = _value;
            _value = value;
            Element.Document?.OpenTransaction?.Undo.Add(() => _value = before);
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        /// <summary>Stand-in only: gives the element a parameter of its own (a family or built-in one).</summary>
        public Parameter AddParameter(string name, ForgeTypeId dataType, object value = null, bool isReadOnly = false,
            BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            var def = new InternalDefinition { Name = name, DataType = dataType, BuiltInParameter = builtInParameter };
            if (value is bool b) value = b ? 1 : 0;
            var p = new Parameter(this, def, value, isReadOnly);
            _parameters.Add(p);
            return p;
        }

        /// <summary>Own parameters, then those that the document's bindings give this element's category.</summary>
        private List<Parameter> AllParameters()
        {
            var bindings = Document?.ParameterBindings;
            var category = Category;
            if (bindings != null && category != null)
            {
                foreach (var (def, binding) in bindings.Entries)
                {
                    bool scopeFits = this is ElementType ? binding is TypeBinding : binding is InstanceBinding;
                    if (!scopeFits || !binding.Categories.Contains(category)) continue;
                    if (_parameters.Any(p => p.Definition == def)) continue;
                    _parameters.Add(new Parameter(this, def, null, false));
                }
            }
            return _parameters;
        }

        public ParameterSet Parameters => new ParameterSet(AllParameters());
        public IList<Parameter> GetOrderedParameters() => AllParameters().ToList();
        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => AllParameters().Where(p => p.Definition.Name == name).ToList();

        public Parameter get_Parameter(BuiltInParameter parameterId)
            => AllParameters().FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId
                                                   && parameterId != BuiltInParameter.INVALID);

        public Parameter get_Parameter(Guid guid) => AllParameters().FirstOrDefault(p => p.GUIDOrNull == guid);

        public Parameter get_Parameter(Definition definition)
            => definition is ExternalDefinition ext ? get_Parameter(ext.GUID)
               : AllParameters().FirstOrDefault(p => p.Definition == definition);
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
    }

    /// <summary>A shared-parameter file, read from and written back to its text file in Revit's format.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string filename) { Filename = filename; Groups = new DefinitionGroups(this); }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        private static readonly Dictionary<string, ForgeTypeId> Keywords = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text,
            ["NUMBER"] = SpecTypeId.Number,
            ["YESNO"] = SpecTypeId.Boolean.YesNo,
            ["INTEGER"] = SpecTypeId.Int.Integer,
            ["LENGTH"] = SpecTypeId.Length,
            ["AREA"] = SpecTypeId.Area,
            ["VOLUME"] = SpecTypeId.Volume,
        };

        internal static DefinitionFile Load(string filename)
        {
            var file = new DefinitionFile(filename);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(filename))
            {
                var cols = line.Split('\t');
                if (cols[0] == "GROUP" && cols.Length >= 3)
                    groupsById[cols[1]] = file.Groups.Add(cols[2]);
                else if (cols[0] == "PARAM" && cols.Length >= 6 && groupsById.TryGetValue(cols[5], out var group))
                {
                    var type = Keywords.TryGetValue(cols[3], out var t) ? t : new ForgeTypeId(cols[3]);
                    group.Definitions.Add(new ExternalDefinition
                    {
                        GUID = Guid.Parse(cols[1]), Name = cols[2], DataType = type, OwnerGroup = group,
                        Visible = cols.Length < 7 || cols[6] != "0", Description = cols.Length >= 8 ? cols[7] : "",
                    });
                }
                else if (!line.StartsWith("#") && !line.StartsWith("*") && !line.StartsWith("META") && line.Trim().Length > 0)
                    return null;
            }
            return file;
        }

        internal void Save()
        {
            var groups = Groups.ToList();
            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.", "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME",
            };
            lines.AddRange(groups.Select((g, i) => $"GROUP\t{i + 1}\t{g.Name}"));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (ExternalDefinition d in groups[i].Definitions)
                {
                    string keyword = Keywords.FirstOrDefault(k => k.Value == d.GetDataType()).Key ?? d.GetDataType().TypeId;
                    lines.Add($"PARAM\t{d.GUID}\t{d.Name}\t{keyword}\t\t{i + 1}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t1\t0");
                }
            }
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public int Size => _groups.Count;
        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group already exists.");
            var group = Add(name);
            _file.Save();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(_file, name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }

        public int Size => _items.Count;
        public Definition this[string name] => _items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition of that name already exists in the group.");
            var def = new ExternalDefinition
            {
                Name = options.Name, DataType = options.Type, OwnerGroup = _group,
                GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
                Description = options.Description, Visible = options.Visible,
            };
            Add(def);
            _file.Save();
            return def;
        }

        internal void Add(Definition def) => _items.Add(def);
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public int Erase(Category category) => _items.RemoveAll(c => c.Id == category.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(new CategorySet()) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(new CategorySet()) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>
    /// The document's parameter bindings. As in Revit, a bound shared definition becomes a
    /// SharedParameterElement of the document, and the map's keys are its internal definitions.
    /// </summary>
    public class BindingMap : IEnumerable
    {
        private readonly Document _document;
        private readonly List<(InternalDefinition Key, ElementBinding Binding)> _entries = new List<(InternalDefinition, ElementBinding)>();
        internal BindingMap(Document document) { _document = document; }

        internal IEnumerable<(InternalDefinition Key, ElementBinding Binding)> Entries => _entries.ToList();

        public int Size => _entries.Count;
        public bool IsEmpty => _entries.Count == 0;

        private int IndexOf(Definition key)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var k = _entries[i].Key;
                if (k == key) return i;
                if (key is ExternalDefinition ext && (_document.GetElement(k.Id) as SharedParameterElement)?.GuidValue == ext.GUID) return i;
            }
            return -1;
        }

        public Binding this[Definition key] => IndexOf(key) is int i && i >= 0 ? _entries[i].Binding : null;
        public bool Contains(Definition key) => IndexOf(key) >= 0;

        public bool Insert(Definition key, Binding item) => Insert(key, item, key.GetGroupTypeId());

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (Contains(key)) return false;
            _document.EnsureModifiable();
            if (!(item is ElementBinding eb) || eb.Categories.Cast<Category>().Any(c => !c.AllowsBoundParameters)) return false;
            var internalDef = key as InternalDefinition;
            if (internalDef == null)
            {
                var ext = (ExternalDefinition)key;
                var element = _document.Add(new SharedParameterElement(ext.Name, ext.GUID));
                internalDef = new InternalDefinition { Name = ext.Name, DataType = ext.GetDataType(), GroupTypeId = groupTypeId, Id = element.Id };
                element.Definition = internalDef;
            }
            var entry = (internalDef, eb);
            _entries.Add(entry);
            _document.OpenTransaction.Undo.Add(() => _entries.Remove(entry));
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, key.GetGroupTypeId());

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            int i = IndexOf(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            _document.EnsureModifiable();
            if (!(item is ElementBinding eb) || eb.Categories.Cast<Category>().Any(c => !c.AllowsBoundParameters)) return false;
            var before = _entries[i];
            _entries[i] = (before.Key, eb);
            _document.OpenTransaction.Undo.Add(() => _entries[i] = before);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());
        public IEnumerator GetEnumerator() => _entries.Select(e => e.Binding).GetEnumerator();
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(InternalDefinition Key, ElementBinding Binding)> _entries;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<(InternalDefinition, ElementBinding)> entries) { _entries = entries; }

        public bool MoveNext() => ++_index < _entries.Count;
        public void Reset() => _index = -1;
        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Binding;
    }
}
