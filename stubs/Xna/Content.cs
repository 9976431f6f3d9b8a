// Stand-in for XNA 3.1's content manager. It loads each asset once from plain files under
// RootDirectory beside the exe: textures from .png, effects from .fx, fonts from .spritefont and
// models from .model, a text format of its own:
//   mesh NAME EFFECT   a mesh drawn with BasicEffect or with the named .fx effect
//   v X Y Z            a vertex of the mesh
//   f A B C            a triangle, by 0-based vertex indices
//   tag TYPE           the rest of the file is read by that ContentTypeReader into the Tag
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    /// <summary>
    /// Reads what follows its type's name in a content file, as XNA's readers do from built
    /// content.
    /// </summary>
    public abstract class ContentTypeReader
    {
        protected internal abstract object Read(ContentReader input, object existingInstance);
    }

    public sealed class ContentReader
    {
        readonly string[] lines;
        int nextLine;

        internal ContentReader(string[] lines)
        {
            this.lines = lines;
        }

        /// <summary>
        /// The words of the next line that has any, comments aside, or null at the end.
        /// </summary>
        public string[] ReadWords()
        {
            while (nextLine < lines.Length)
            {
                string[] words = lines[nextLine++].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !words[0].StartsWith("#"))
                    return words;
            }
            return null;
        }
    }

    public class ContentManager : IDisposable
    {
        readonly Game game;
        readonly Dictionary<string, object> loadedAssets = new Dictionary<string, object>();

        internal ContentManager(Game game)
        {
            this.game = game;
            RootDirectory = "";
        }

        public string RootDirectory { get; set; }

        public T Load<T>(string assetName)
        {
            object asset;
            if (!loadedAssets.TryGetValue(assetName, out asset))
                loadedAssets[assetName] = asset = Read(typeof(T), assetName);
            return (T)asset;
        }

        public void Unload()
        {
            foreach (IDisposable asset in loadedAssets.Values.OfType<IDisposable>())
                asset.Dispose();
            loadedAssets.Clear();
        }

        public void Dispose()
        {
            Unload();
        }

        string PathOf(string assetName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootDirectory, assetName);
        }

        Effect ReadEffect(GraphicsDevice device, string assetName)
        {
            return new Effect(device, File.ReadAllText(PathOf(assetName) + ".fx"));
        }

        object Read(Type type, string assetName)
        {
            GraphicsDevice device = game.GraphicsDevice;
            string path = PathOf(assetName);
            if (type == typeof(Texture2D))
                return new Texture2D(path + ".png");
            if (type == typeof(Effect))
                return ReadEffect(device, assetName);
            if (type == typeof(SpriteFont))
            {
                XElement font = XDocument.Load(path + ".spritefont").Descendants("Asset").Single();
                return new SpriteFont(font.Element("FontName").Value, float.Parse(font.Element("Size").Value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Model))
                return ReadModel(device, new ContentReader(File.ReadAllLines(path + ".model")));
            throw new NotSupportedException(type.Name);
        }

        Model ReadModel(GraphicsDevice device, ContentReader input)
        {
            Model model = new Model();
            ModelMesh mesh = null;
            string[] words;
            while ((words = input.ReadWords()) != null)
            {
                if (words[0] == "mesh")
                {
                    // Each model gets effects of its own, as XNA's built models do.
                    Effect effect = words[2] == "BasicEffect" ? new BasicEffect(device, null) : ReadEffect(device, words[2]);
                    model.Meshes.Add(mesh = new ModelMesh(device, words[1], effect));
                }
                else if (words[0] == "v")
                    mesh.Positions.Add(new Vector3(ParseFloat(words[1]), ParseFloat(words[2]), ParseFloat(words[3])));
                else if (words[0] == "f")
                    mesh.Indices.AddRange(words.Skip(1).Select(int.Parse));
                else if (words[0] == "tag")
                {
                    ContentTypeReader reader = (ContentTypeReader)Activator.CreateInstance(Type.GetType(string.Join(" ", words.Skip(1)), true));
                    model.Tag = reader.Read(input, null);
                }
            }
            foreach (ModelMesh modelMesh in model.Meshes)
                modelMesh.SetUpBuffers();
            return model;
        }

        static float ParseFloat(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
