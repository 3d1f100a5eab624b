/*
 * Pairs a file type description with its list of extensions, built from a params array at
 * construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlreDor.Services {
    public class FileInformation {

        public string Description { get; set; }
        public List<string> Extensions { get; set; }

        public FileInformation(string description, params string[] extensions) {
          Description = description;
          Extensions = extensions.ToList();
        }

    }

}
