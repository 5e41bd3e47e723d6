/*
 * Checks that MetadataTokenResolver maps AppUpdater's type token and its updaterUrl field token to
 * the matching runtime handles, and that it throws when a field token is passed as a type token.
 */
using System;
using System.Reflection;
using MetadataResolution;
using Xunit;

namespace AutoUpdate.Tests
{
	public class MetadataTokenResolverTests
	{
		[Fact]
		public void ResolvesTypeAndFieldTokensOfItsAssembly()
		{
			FieldInfo field = typeof(AppUpdater).GetField("updaterUrl", BindingFlags.Instance | BindingFlags.NonPublic);
			Assert.Equal(typeof(AppUpdater).TypeHandle, MetadataTokenResolver.GetTypeHandle(typeof(AppUpdater).MetadataToken));
			Assert.Equal(field.FieldHandle, MetadataTokenResolver.GetFieldHandle(field.MetadataToken));
			Assert.ThrowsAny<Exception>(() => MetadataTokenResolver.GetTypeHandle(field.MetadataToken));
		}
	}
}
