using TestingEmberPlusApp.Ember;

namespace TestingEmberPlusApp.Glow
{
    /// <summary>
    /// A qualified element of a reply: its name, its path and its parent's path. One that came
    /// without contents keeps its own path as parent path.
    /// </summary>
    public abstract class GlowElement
    {
        public string Name;

        public DataPath path;

        public DataPath parentPath;
    }
}

namespace TestingEmberPlusApp.Glow.GlowNode
{
    public class GlowQualifiedNode : GlowElement
    {
    }
}

namespace TestingEmberPlusApp.Glow.GlowFunction
{
    public class GlowQualifiedFunction : GlowElement
    {
    }
}

namespace TestingEmberPlusApp.Glow.GlowParameter
{
    public class GlowQualifiedParameter : GlowElement
    {
        public GlowParameterContents contents = new GlowParameterContents();
    }

    public class GlowParameterContents
    {
        /// <summary>A DataInteger, DataString, DataPath or DataBoolean, else null.</summary>
        public object Value;
    }
}

namespace TestingEmberPlusApp.Ember
{
    public class DataInteger
    {
        public int Value;
    }

    public class DataString
    {
        public string Value;
    }

    public class DataPath
    {
        public int[] Value;
    }

    public class DataBoolean
    {
        public bool Value;
    }
}
