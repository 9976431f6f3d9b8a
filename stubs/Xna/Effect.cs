// Stand-in for XNA 3.1's effects: nothing compiles HLSL here. An effect takes its parameter,
// technique and pass names from the declarations in its .fx source and keeps the values set on
// its parameters.
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Microsoft.Xna.Framework.Graphics
{
    public class EffectPool { }

    public class EffectParameter
    {
        object value;

        internal EffectParameter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void SetValue(bool value) { this.value = value; }
        public void SetValue(float value) { this.value = value; }
        public void SetValue(Vector3 value) { this.value = value; }
        public void SetValue(Matrix value) { this.value = value; }
        public void SetValue(Matrix[] value) { this.value = value.Clone(); }
        public void SetValue(Texture value) { this.value = value; }

        /// <summary>
        /// A parameter never set holds null, so GetValueSingle and GetValueMatrix throw on it here,
        /// while XNA returns the value stored in the effect.
        /// </summary>
        public float GetValueSingle() { return (float)value; }
        public Matrix GetValueMatrix() { return (Matrix)value; }
        public Texture2D GetValueTexture2D() { return (Texture2D)value; }

        public Matrix[] GetValueMatrixArray(int count)
        {
            Matrix[] values = new Matrix[count];
            System.Array.Copy((Matrix[])value, values, count);
            return values;
        }
    }

    public class EffectPass
    {
        internal EffectPass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Beginning a pass sets no shaders or render states here, unlike XNA, where it applies the
        /// pass to the device.
        /// </summary>
        public void Begin() { }

        public void End() { }
    }

    public class EffectPassCollection : Collection<EffectPass> { }

    public class EffectTechnique
    {
        internal EffectTechnique(string name)
        {
            Name = name;
            Passes = new EffectPassCollection();
        }

        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    /// <summary>
    /// Looks its items up by name; a name it lacks gives null, as in XNA.
    /// </summary>
    public abstract class EffectNamedCollection<T> : KeyedCollection<string, T>
    {
        public new T this[string name]
        {
            get { return Contains(name) ? base[name] : default(T); }
        }
    }

    public class EffectParameterCollection : EffectNamedCollection<EffectParameter>
    {
        protected override string GetKeyForItem(EffectParameter item) { return item.Name; }
    }

    public class EffectTechniqueCollection : EffectNamedCollection<EffectTechnique>
    {
        protected override string GetKeyForItem(EffectTechnique item) { return item.Name; }
    }

    public class Effect : GraphicsResource
    {
        static readonly Regex Comment = new Regex(@"//[^\n]*|/\*.*?\*/", RegexOptions.Singleline);
        static readonly Regex Block = new Regex(@"^(technique|pass)\s+(\w+)");
        static readonly Regex Declaration = new Regex(@"^(?:(?:uniform|extern|shared)\s+)*(\w+)\s+(\w+)\s*(\[[^\]]*\])?\s*(:\s*\w+\s*)?(=.*)?$", RegexOptions.Singleline);
        readonly GraphicsDevice graphicsDevice;

        /// <summary>
        /// Reads the parameters (sampler, static and const declarations aside) and the
        /// techniques with their passes from an effect's source.
        /// </summary>
        internal Effect(GraphicsDevice graphicsDevice, string source)
        {
            this.graphicsDevice = graphicsDevice;
            Parameters = new EffectParameterCollection();
            Techniques = new EffectTechniqueCollection();
            string text = Comment.Replace(source, " ");
            int depth = 0;
            int start = 0;
            EffectTechnique technique = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '{' && c != '}' && c != ';')
                    continue;
                string statement = text.Substring(start, i - start).Trim();
                start = i + 1;
                Match block = Block.Match(statement);
                if (c == '}')
                    depth--;
                else if (c == '{' && depth == 0 && block.Success && block.Groups[1].Value == "technique")
                    Techniques.Add(technique = new EffectTechnique(block.Groups[2].Value));
                else if (c == '{' && depth == 1 && block.Success && block.Groups[1].Value == "pass" && technique != null)
                    technique.Passes.Add(new EffectPass(block.Groups[2].Value));
                else if (depth == 0)
                {
                    if (c == '{')
                        technique = null;
                    Match declaration = Declaration.Match(statement);
                    string type = declaration.Groups[1].Value;
                    if (declaration.Success && !statement.Split('=')[0].Contains("(") && !type.StartsWith("sampler")
                        && type != "struct" && type != "static" && type != "const")
                        Parameters.Add(new EffectParameter(declaration.Groups[2].Value));
                }
                if (c == '{')
                    depth++;
            }
            CurrentTechnique = Techniques.Count > 0 ? Techniques[0] : null;
        }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }

        public void Begin()
        {
            graphicsDevice.CurrentEffect = this;
        }

        public void End()
        {
            graphicsDevice.CurrentEffect = null;
        }

        /// <summary>
        /// Does nothing here; in XNA it sends parameter values changed inside a pass to the device.
        /// </summary>
        public void CommitChanges() { }
    }

    public class BasicEffect : Effect
    {
        /// <summary>
        /// Only World, View and Projection exist here, and the effect pool is ignored; XNA's
        /// BasicEffect also has lighting, fog, texture and color parameters.
        /// </summary>
        public BasicEffect(GraphicsDevice device, EffectPool effectPool)
            : base(device, "float4x4 World; float4x4 View; float4x4 Projection; technique BasicEffect { pass Pass0 { } }") { }

        public Matrix World
        {
            get { return Parameters["World"].GetValueMatrix(); }
            set { Parameters["World"].SetValue(value); }
        }

        public Matrix View
        {
            get { return Parameters["View"].GetValueMatrix(); }
            set { Parameters["View"].SetValue(value); }
        }

        public Matrix Projection
        {
            get { return Parameters["Projection"].GetValueMatrix(); }
            set { Parameters["Projection"].SetValue(value); }
        }
    }
}
