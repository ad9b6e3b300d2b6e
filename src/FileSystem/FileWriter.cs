using System;
using System.Collections.Generic;

namespace SelveNor.FileSystem
{
    public class FileWriter
    {
        public static IEnumerable<string> GenerateFileNameCopies(string originalName, DateTime? dateUpdated) => throw new NotImplementedException();
    }
}
