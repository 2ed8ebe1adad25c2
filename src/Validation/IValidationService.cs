/*
 * Validation contracts: each validator exposes TargetType so it can be matched by type, and has a
 * synchronous or asynchronous generic form. T is contravariant, so a validator for a base type
 * also accepts derived instances. The service validates a value only when a matching validator is
 * available, and can narrow the search by a category string such as those in Categories.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.Validation
{
    public interface IValidator
    {
        Type TargetType { get; }
    }
    public interface IValidator<in T> : IValidator
    {
        System.ComponentModel.DataAnnotations.ValidationResult Validate(T instance);
    }

    public interface IAsyncValidator<in T> : IValidator
    {
        Task<System.ComponentModel.DataAnnotations.ValidationResult> ValidateAsync(T instance, CancellationToken cancellationToken = default);
    }

    internal static class Categories
	{
		public const string WebApi = nameof(WebApi);
		public const string CodeGeneration = nameof(CodeGeneration);
	}

	public interface IValidationService
    {
        System.ComponentModel.DataAnnotations.ValidationResult ValidateIfValidatorAvailable<T>(T value, string category = null);
        Task<System.ComponentModel.DataAnnotations.ValidationResult> ValidateIfValidatorAvailableAsync<T>(T value, string category = null, CancellationToken cancellationToken=default);
    }
}
