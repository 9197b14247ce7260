/*
 * Keeps product pictures in the managed image folder, the web uploads folder for products under
 * RuntimePaths, where the online catalogue picks them up. CopyToManagedStore copies a chosen file in
 * under a new unique name and returns the full path that the product row stores;
 * DeleteManagedImage removes a stored picture, but only one that lies inside the managed folder, so
 * a path that points anywhere else is never deleted. The two preview loaders read the picture into
 * memory and return a copy, so the file is not held open while the form shows it.
 */
using System;
using System.Drawing;
using System.IO;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice
{
    internal static class ProductImageStorage
    {
        private static string ManagedDirectory => RuntimePaths.WebUploadsProductsDir;

        public static string CopyToManagedStore(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("The product image file was not found.", sourcePath);

            Directory.CreateDirectory(ManagedDirectory);
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            string target = Path.Combine(ManagedDirectory, "product-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
            File.Copy(sourcePath, target, false);
            return target;
        }

        public static void DeleteManagedImage(string path)
        {
            string fullPath = ResolveManagedPath(path);
            if (fullPath == null)
                return;

            string root = Path.GetFullPath(ManagedDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                if (File.Exists(fullPath))
                    File.Delete(fullPath);
            }
            catch (IOException)
            {
                // A picture still in use elsewhere stays; the product no longer refers to it.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Loads a stored product picture; a relative path is read from the managed folder.
        /// </summary>
        public static Image LoadPreview(string path)
        {
            string fullPath = ResolveManagedPath(path);
            return fullPath == null ? null : LoadPreviewFromFile(fullPath);
        }

        public static Image LoadPreviewFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }

        private static string ResolveManagedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(ManagedDirectory, path));
            }
            catch
            {
                return null;
            }
        }
    }
}
