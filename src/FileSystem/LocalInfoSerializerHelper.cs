using System;

namespace SelveNor.FileSystem
{
    public class LocalInfoSerializerHelper<T> where T : class
    {
        private readonly string extension;

        public LocalInfoSerializerHelper(string extension)
        {
            this.extension = extension;
        }

        public T Load(string folderPath) => throw new NotImplementedException();

        public void Save(string folderPath, T data) => throw new NotImplementedException();
    }
}
