/*
 * Wraps CollectionBase to hold User objects, with a typed Add and a read-only casting indexer.
 */
using System;
using System.Collections;

namespace IMAPAgent
{
	public class Users:CollectionBase
	{

		public virtual void Add(User NewUser)
		{
			base.List.Add(NewUser);
		}

		public virtual User this[int Index]
		{
			get
			{
				return (User)base.List[Index];
			}
		}
	}
}
