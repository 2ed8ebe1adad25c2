namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Threading;
    using BraneNia.CodeGen.CustomApi;

    /// <summary>
    /// Represents the parameters required to trigger the client code generation for an Custom API.
    /// </summary>
    internal sealed class GenerateClientTarget(Guid apiId, CustomApiClientLanguage language, CancellationToken cancellationToken)
    {
        /// <summary>
        /// The unique ID of the Custom API.
        /// </summary>
        public Guid ApiId { get; } = apiId;

        /// <summary>
        /// The language to use for the generated client.
        /// </summary>
        public CustomApiClientLanguage Language { get; } = language;

        /// <summary>
        /// Gets the cancellation token used to cancel the client code generation.
        /// </summary>
        public CancellationToken CancellationToken { get; } = cancellationToken;
    }

}
