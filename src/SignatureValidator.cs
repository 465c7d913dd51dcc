using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace _cyneTia
{
    /// <summary>
    /// Provides signature validation for executables and DLLs.
    /// </summary>
    public class SignatureValidator
    {
        /// <summary>
        /// The match is against a whole CN or O value, ignoring case, not a substring, so names
        /// that only contain this text do not count.
        /// </summary>
        private const string ExpectedSubject = "GardaNia";
        
        public enum ValidationMode
        {
            /// <summary>
            /// Warn but allow unsigned files
            /// </summary>
            WarnOnly,
            
            /// <summary>
            /// Reject unsigned or invalid signatures
            /// </summary>
            Strict
        }
        
        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public bool IsSigned { get; set; }
            public bool IsGardaNiaSigned { get; set; }
            public string SignerName { get; set; }
            public string ErrorMessage { get; set; }
            public DateTime? SigningTime { get; set; }
        }
        
        /// <summary>
        /// Validates the signature of a file.
        /// </summary>
        public static ValidationResult ValidateSignature(string filePath, bool requireGardaNia = true)
        {
            var result = new ValidationResult();
            
            if (!File.Exists(filePath))
            {
                result.ErrorMessage = $"File not found: {filePath}";
                return result;
            }
            
            // Verify the signature using WinTrust
            var verificationResult = WinTrust.VerifyEmbeddedSignature(filePath, checkRevocation: false);
            
            result.IsSigned = verificationResult.IsSigned;
            result.IsValid = verificationResult.IsValid;
            
            if (!verificationResult.IsSigned)
            {
                result.ErrorMessage = "File is not signed";
                return result;
            }
            
            if (!verificationResult.IsValid)
            {
                result.ErrorMessage = verificationResult.ErrorMessage ?? "Signature validation failed";
                return result;
            }
            
            // Extract certificate to check signer
            try
            {
                // CreateFromSignedFile reads the leaf signer certificate. Parse errors are only
                // logged; the result keeps IsValid from WinTrust, with IsGardaNiaSigned left false.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                result.SignerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                
                if (SubjectMatchesPublisher(cert))
                {
                    result.IsGardaNiaSigned = true;
                }
                
                // NotBefore is the certificate's validity start, not a timestamp of when the file
                // was signed.
                result.SigningTime = cert.NotBefore;
                
                // When the publisher is not required, a valid signature from any publisher keeps
                // IsValid true.
                if (requireGardaNia && !result.IsGardaNiaSigned)
                {
                    result.IsValid = false;
                    result.ErrorMessage = $"File is not signed by GardaNia. Signer: {result.SignerName}";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not parse certificate details: {ex.Message}");
            }
            
            return result;
        }
        
        /// <summary>
        /// Checks whether the certificate's common name or organization is exactly the expected publisher.
        /// </summary>
        private static bool SubjectMatchesPublisher(X509Certificate2 cert)
        {
            foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                // Multi-valued RDNs are skipped entirely, so a CN inside a combined RDN never
                // matches.
                if (rdn.HasMultipleElements)
                    continue;
                
                var oid = rdn.GetSingleElementType().Value;
                if ((oid == "2.5.4.3" || oid == "2.5.4.10") &&
                    string.Equals(rdn.GetSingleElementValue(), ExpectedSubject, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Known GardaNia files that MUST be signed.
        /// </summary>
        private static readonly string[] GardaNiaRequiredFiles = new[]
        {
            "3wavesghost.exe",
            "3wavessoftware.exe",
            "3wavescppdll.dll",
            "cynetia.exe"
        };
        
        /// <summary>
        /// Checks if a file is a GardaNia file that requires signing.
        /// </summary>
        private static bool IsGardaNiaFile(string filePath)
        {
            // Only the file name is compared, in lower case, so a listed name matches in any
            // subfolder and with any casing.
            var fileName = Path.GetFileName(filePath).ToLowerInvariant();
            foreach (var required in GardaNiaRequiredFiles)
            {
                if (fileName == required)
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Validates all signable files in a directory.
        /// Returns false if ANY GardaNia file is not properly signed.
        /// </summary>
        public static (bool allValid, List<(string path, ValidationResult result)> results) ValidateDirectory(
            string directoryPath, 
            bool requireGardaNia = true)
        {
            var results = new List<(string path, ValidationResult result)>();
            bool allValid = true;
            
            if (!Directory.Exists(directoryPath))
            {
                return (false, results);
            }
            
            foreach (var file in Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".exe" || ext == ".dll")
                {
                    // Classify by file name - GardaNia files MUST be signed
                    bool isGardaNia = IsGardaNiaFile(file);
                    // Non-publisher binaries are still checked, but a bad signature on them never
                    // clears allValid.
                    var result = ValidateSignature(file, requireGardaNia && isGardaNia);
                    results.Add((file, result));
                    
                    // Only fail if this is a GardaNia file that is invalid
                    if (isGardaNia && !result.IsValid)
                    {
                        allValid = false;
                    }
                }
            }
            
            return (allValid, results);
        }
        
        /// <summary>
        /// Validates all files in a downloaded package using the manifest.
        /// </summary>
        public static (bool isValid, string message) ValidatePackage(
            string packagePath,
            VersionManifest manifest,
            ValidationMode mode)
        {
            var failedFiles = new List<string>();
            var unsignedFiles = new List<string>();
            
            foreach (var file in manifest.Files)
            {
                var ext = Path.GetExtension(file.Path).ToLowerInvariant();
                if (ext == ".exe" || ext == ".dll")
                {
                    var filePath = Path.Combine(packagePath, file.Path);
                    // Files listed in the manifest but missing on disk are skipped silently, so
                    // their absence does not fail validation.
                    if (!File.Exists(filePath))
                        continue;
                    
                    // Only validate GardaNia files strictly
                    if (IsGardaNiaFile(filePath))
                    {
                        var result = ValidateSignature(filePath, requireGardaNia: true);
                        
                        // Unsigned files are kept apart from invalid ones, so WarnOnly can
                        // tolerate unsigned files and still reject bad signatures.
                        if (!result.IsSigned)
                        {
                            unsignedFiles.Add(file.Path);
                        }
                        else if (!result.IsValid || !result.IsGardaNiaSigned)
                        {
                            failedFiles.Add($"{file.Path}: {result.ErrorMessage}");
                        }
                    }
                }
            }
            
            var message = new StringBuilder();
            
            if (unsignedFiles.Count > 0)
            {
                message.AppendLine("Unsigned GardaNia files:");
                foreach (var f in unsignedFiles)
                    message.AppendLine($"  - {f}");
            }
            
            if (failedFiles.Count > 0)
            {
                message.AppendLine("Invalid GardaNia signatures:");
                foreach (var f in failedFiles)
                    message.AppendLine($"  - {f}");
            }
            
            bool isValid;
            if (mode == ValidationMode.Strict)
            {
                // Strict: fail if ANY GardaNia file is unsigned or has invalid signature
                isValid = (unsignedFiles.Count == 0 && failedFiles.Count == 0);
            }
            else
            {
                // WarnOnly: fail if GardaNia file has INVALID signature (but allow missing)
                isValid = (failedFiles.Count == 0);
            }
            
            // In WarnOnly mode, unsigned files give isValid true with a non-empty message. Callers
            // should read the message, not only the flag.
            if (isValid && message.Length == 0)
            {
                return (true, "All GardaNia files validated successfully");
            }
            
            return (isValid, message.ToString());
        }
        
        /// <summary>
        /// Quick check if a file is signed by GardaNia.
        /// </summary>
        public static bool IsGardaNiaSigned(string filePath)
        {
            var result = ValidateSignature(filePath, requireGardaNia: true);
            return result.IsValid && result.IsGardaNiaSigned;
        }
    }
}
