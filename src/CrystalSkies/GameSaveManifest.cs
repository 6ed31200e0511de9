/*
 * Keeps a six-slot list of save summaries, one entry per slot, and moves it to and from XML. New
 * fills all six slots with placeholder entries. ReadFromStream deserializes the list and throws if
 * the count isn't six. WriteToStream serializes the whole list, without the images.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace CrystalSkies
{
    /// <summary>
    /// Loaded at startup/when new save is created and saved whenever a new save is made.
    /// </summary>
    public class GameSaveManifestEntry
    {
        public string UserName;
        public DateTime SaveTime;

        /// <summary>
        /// Stays -1 unless set, which New leaves as the value for an empty slot.
        /// </summary>
        public int Level = -1;

        /// <summary>
        /// The serializer skips the texture, so a manifest from ReadFromStream has Image null in
        /// every entry.
        /// </summary>
        [XmlIgnore]
        public Texture2D Image;
    }

    public class GameSaveManifest : List<GameSaveManifestEntry>
    {
        public const int SaveSlots = 6;

        public GameSaveManifest() : base() {}
        public GameSaveManifest(int NumItems) : base(NumItems) {}

        public static GameSaveManifest New()
        {
            GameSaveManifest Out = new GameSaveManifest(GameSaveManifest.SaveSlots);

            // Populate empty save manifest
            for(int i = 0; i < GameSaveManifest.SaveSlots; i++)
                Out.Add( new GameSaveManifestEntry(){ UserName = "None", SaveTime = DateTime.MinValue } );

            return Out;
        }

        public static GameSaveManifest ReadFromStream(Stream Stream)
        {
            XmlSerializer Serializer = new XmlSerializer(typeof(GameSaveManifest));

            GameSaveManifest Out = (GameSaveManifest)Serializer.Deserialize(Stream);

            // A file holding, say, five entries throws here instead of returning a short list.
            if(Out.Count != GameSaveManifest.SaveSlots)
                throw new Exception();

            return Out;
        }

        public void WriteToStream(Stream Stream)
        {
            XmlSerializer Serializer = new XmlSerializer(typeof(GameSaveManifest));

            Serializer.Serialize(Stream, this);
        }
    }
}
