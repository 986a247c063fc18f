/*
 * Passes its Uri straight to BasicMetadataProvider and adds no behaviour of its own.
 */
using System;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.MediaLibrary
{
    class FileInfoProvider : BasicMetadataProvider
    {
        public FileInfoProvider(Uri uri)
            : base(uri)
        {
        }
    }
}
