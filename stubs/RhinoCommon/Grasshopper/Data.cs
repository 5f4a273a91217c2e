// Stand-in for Grasshopper's data: paths, data trees, the value types (goo) and parameter types the
// Seltalin component uses.
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path(params int[] args) { _indices = (int[])args.Clone(); }

        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (hash, index) => hash * 31 + index);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int DataCount { get; }
        void Clear();
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public sealed class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        private readonly List<(GH_Path Path, List<T> Items)> _branches = new List<(GH_Path, List<T>)>();
        private readonly object _gate = new object();

        public int DataCount
        {
            get { lock (_gate) return _branches.Sum(branch => branch.Items.Count); }
        }

        public void Clear()
        {
            lock (_gate) _branches.Clear();
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        {
            lock (_gate) return _branches.SelectMany(branch => branch.Items).Where(item => !skipNulls || item != null).ToList();
        }

        public void Append(T data, GH_Path path)
        {
            lock (_gate) Branch(path).Add(data);
        }

        /// <summary>Puts the item at this index of the branch, growing the branch with nulls.</summary>
        public void Insert(T data, GH_Path path, int index)
        {
            lock (_gate)
            {
                var branch = Branch(path);
                while (branch.Count <= index) branch.Add(null);
                branch[index] = data;
            }
        }

        private List<T> Branch(GH_Path path)
        {
            foreach (var branch in _branches)
                if (branch.Path.Equals(path)) return branch.Items;
            var items = new List<T>();
            _branches.Add((path, items));
            return items;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        public abstract string TypeName { get; }
        public abstract bool CastFrom(object source);

        public virtual bool CastTo<Q>(out Q target)
        {
            if (Value is Q value)
            {
                target = value;
                return true;
            }
            target = default;
            return false;
        }

        public override string ToString() => Value?.ToString();
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) { Value = value; }
        public override string TypeName => "Integer";

        /// <summary>
        /// Only an int, a GH_Integer or integer text in invariant culture converts; Grasshopper's
        /// GH_Integer also takes numbers such as doubles, which this stub rejects.
        /// </summary>
        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case int number:
                    Value = number;
                    return true;
                case GH_Integer goo:
                    Value = goo.Value;
                    return true;
                case string text when int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed):
                    Value = parsed;
                    return true;
                default:
                    return false;
            }
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) { Value = value; }
        public override string TypeName => "Text";

        public override bool CastFrom(object source)
        {
            if (source == null) return false;
            Value = source is string text ? text : source.ToString();
            return true;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public override string TypeName => "Boolean";

        /// <summary>
        /// Only a bool, a GH_Boolean or text that bool.TryParse accepts converts; Grasshopper's
        /// GH_Boolean also takes numbers, which this stub rejects.
        /// </summary>
        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case bool value:
                    Value = value;
                    return true;
                case GH_Boolean goo:
                    Value = goo.Value;
                    return true;
                case string text when bool.TryParse(text.Trim(), out var parsed):
                    Value = parsed;
                    return true;
                default:
                    return false;
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_PersistentParam<GH_Integer> { }

    public class Param_String : GH_PersistentParam<GH_String> { }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean> { }
}
