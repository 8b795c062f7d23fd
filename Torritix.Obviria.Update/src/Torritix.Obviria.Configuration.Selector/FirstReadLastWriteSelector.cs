using System;

namespace Torritix.Obviria.Configuration.Selector
{
    /// <summary>
    /// Reads a value from the first of its storages that holds it and writes values to the last.
    /// </summary>
    public class FirstReadLastWriteSelector : IConfigStorage
    {
        private readonly IConfigStorage[] _storages;

        public FirstReadLastWriteSelector(params IConfigStorage[] storages)
        {
            _storages = storages;
        }

        public string Read(string key)
        {
            foreach (IConfigStorage storage in _storages)
            {
                string value = storage.Read(key);
                if (value != null)
                {
                    return value;
                }
            }

            return null;
        }

        public void Write(string key, string value)
        {
            _storages[_storages.Length - 1].Write(key, value);
        }
    }
}
