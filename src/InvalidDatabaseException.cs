using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Thrown when the database file does not have the scheme version this library requires.
    /// </summary>
    [Serializable]
    public class InvalidDatabaseException : Exception
    {
        public InvalidDatabaseException()
        {
        }

        public InvalidDatabaseException(string message)
            : base(message)
        {
        }

        public InvalidDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public InvalidDatabaseException(string message, Version requiredVersion, Version currentVersion)
            : base(message)
        {
            this.RequiredVersion = requiredVersion;
            this.CurrentVersion = currentVersion;
        }

        protected InvalidDatabaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.RequiredVersion = (Version)info.GetValue("RequiredVersion", typeof(Version));
            this.CurrentVersion = (Version)info.GetValue("CurrentVersion", typeof(Version));
        }

        /// <summary>
        /// Gets the scheme version the library expected.
        /// </summary>
        public Version RequiredVersion { get; private set; }

        /// <summary>
        /// Gets the scheme version found in the database file.
        /// </summary>
        public Version CurrentVersion { get; private set; }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("RequiredVersion", this.RequiredVersion);
            info.AddValue("CurrentVersion", this.CurrentVersion);
        }
    }
}
