/*
 * Abstracts how a JSON path evaluator inspects values: telling objects, arrays and primitives
 * apart, listing an object's members, testing for a member and reading its value, so the evaluator
 * can run over any value model that implements these.
 */
using System.Collections.Generic;

namespace JsonPath
{
	public interface IJsonPathValueSystem
	{

		bool HasMember (object value, string member);
		object GetMemberValue (object value, string member);
		System.Collections.Generic.IEnumerable<string> GetMembers (object value);
		bool IsObject (object value);
		bool IsArray (object value);
		bool IsPrimitive (object value);
	}
}
