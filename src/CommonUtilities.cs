namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    /// <summary>
    /// A static class providing a collection of shared utility functions and extensions.
    /// </summary>
    internal static class CommonUtilities
    {
        /// <summary>
        /// Validate that a specified argument represents a non-null, non-empty and non-whitespace string.
        /// </summary>
        /// <param name="value">Value of the argument to validate.</param>
        /// <param name="paramName">Name of the argument to be used in <see cref="System.ArgumentException"/>.</param>
        /// <exception cref="ArgumentException">Thrown if specified argument does not represent a non-null, non-empy and non-whitespace string.</exception>
        internal static void AssertArgumentNotNullOrEmpty(string value, string paramName)
        {
            // Whitespace-only strings are rejected as well as null and empty, so a value of spaces
            // never reaches a connection string or a schema name.
            if (string.IsNullOrWhiteSpace(value))
                throw new System.ArgumentException("Value cannot be null or empty.", paramName);
        }

        /// <summary>
        /// Validate that a given argument is not <see langword="null"/>.
        /// </summary>
        /// <param name="value">Value of the argument to validate.</param>
        /// <param name="paramName">Name of the argument to be used in <see cref="System.ArgumentNullException"/>.</param>
        /// <exception cref="ArgumentNullException">Thrown if specified argument is <see langword="null"/>.</exception>
        internal static void AssertArgumentNotNull(object value, string paramName)
        {
            // Only null is checked; empty strings and default values pass through unchanged.
            if (value == null)
                throw new System.ArgumentNullException(paramName);
        }
    }
}
