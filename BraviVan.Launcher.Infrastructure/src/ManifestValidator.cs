/*
 * Checks a release manifest and throws DistributionException at the first broken rule, returning
 * nothing when all pass. Validate first checks the header fields, then each file entry, then that
 * the launch executable is one of those entries. The file pass builds a case-insensitive path set,
 * which guarantees that the later executable lookup finds at most one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

internal static class ManifestValidator
{
    public static void Validate( ReleaseManifest manifest, string expectedChannel = "alpha" )
    {
        // The channel must be alpha or staging and must also equal expectedChannel, so any other
        // expectedChannel makes every manifest fail.
        if( manifest.SchemaVersion != 1
            || manifest.Channel is not( "alpha" or "staging" )
            || !string.Equals( manifest.Channel, expectedChannel, StringComparison.Ordinal ) )
            throw new DistributionException( "El manifest no pertenece al schema/canal permitido." );
        if( string.IsNullOrWhiteSpace( manifest.ReleaseId )
            || manifest.ReleaseId.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0
            || manifest.ReleaseId is "." or ".." || manifest.Files.Count == 0 )
            throw new DistributionException( "El manifest no define una release utilizable." );
        if( !System.Version.TryParse( manifest.MinimumLauncherVersion, out _ )
            || !System.Version.TryParse( manifest.MinimumClientVersion, out _ )
            || !System.Version.TryParse( manifest.TargetClientVersion, out _ )
            || manifest.PublishedAt == default )
            throw new DistributionException( "El manifest contiene versiones o fecha de publicación inválidas." );
        if( manifest.Launch.Arguments.Any( argument => argument.Contains( '\0' ) || argument.Length > 4096 ) )
            throw new DistributionException( "El contrato de inicio contiene argumentos inválidos." );

        // Case-insensitive, so entries such as a/X.dll and a/x.dll count as a collision.
        var paths = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        foreach( var file in manifest.Files )
        {
            SafePath.ValidateRelative( file.Path );
            if( !paths.Add( file.Path ) )
                throw new DistributionException( $"El manifest contiene una colisión de path: {file.Path}" );
            // A size of zero passes; only negative sizes are rejected.
            if( file.Size < 0 || !IsSha256( file.Sha256 ) )
                throw new DistributionException( $"Tamaño o SHA-256 inválido para {file.Path}." );
            // A missing ArtifactUrl gives null, which never equals the https scheme, so a managed
            // file without a URL fails.
            if( file.Policy == ReleaseFilePolicy.Managed
                && ( file.ArtifactUrl?.Scheme != Uri.UriSchemeHttps ) )
                throw new DistributionException( $"El archivo administrado {file.Path} requiere una URL HTTPS." );
        }

        SafePath.ValidateRelative( manifest.Launch.Executable );
        // The loop has already rejected case-insensitive duplicate paths, so at most one entry can
        // match and SingleOrDefault never sees several.
        var executable = manifest.Files.SingleOrDefault( file => string.Equals(
            file.Path,
            manifest.Launch.Executable,
            StringComparison.OrdinalIgnoreCase ) );
        // When nothing matches, executable is null and its null Policy is not Managed, so a
        // missing executable also throws here.
        if( executable?.Policy is not ReleaseFilePolicy.Managed || executable.Target is not ReleaseTarget.Client )
            throw new DistributionException( "El ejecutable permitido debe ser un archivo managed del manifest." );
    }

    /// <summary>
    /// Both upper- and lower-case hex digits pass.
    /// </summary>
    private static bool IsSha256( string value ) => value.Length == 64
        && value.All( character => char.IsAsciiHexDigit( character ) );
}
