/*
 * Defines immutable value-type pairs and quadruples with component-wise equality and XOR-combined
 * hash codes, so they can serve as dictionary keys. Inside this namespace they hide System.Tuple
 * of the same arity.
 */
using System;

namespace GURU2.Utilities
{
    public struct Tuple<A, B> : IEquatable<Tuple<A, B>> 
    {
        private readonly A first;
        private readonly B second;

        public Tuple(A first, B second) 
    	{ 
    		this.first = first; 
    		this.second = second;	
    	}

    	public A First
    	{
    		get { return first; }
    	}

    	public B Second
    	{
    		get { return second; }
    	}

    	public override int GetHashCode() 
    	{
    		// Because of XOR, swapping two same-typed equal-hash components gives the same hash,
    		// and two components with equal hashes give 0. A null component throws here.
    		return first.GetHashCode() ^ second.GetHashCode();
    	}

    	public override bool Equals(object obj) 
    	{
    		// Only a boxed tuple with exactly the same type arguments can compare equal.
    		if (obj == null || this.GetType() != obj.GetType()) 
    		{
    			return false;
    		}
    		return Equals((Tuple<A, B>)obj);
    	}

    	public bool Equals(Tuple<A, B> other) 
    	{
    		// Compares using the other tuple's components' Equals, so a null component in other
    		// throws.
    		return other.first.Equals(first) && other.second.Equals(second);
    	}
    }

    
    
    public struct Tuple<A, B,C,D> : IEquatable<Tuple<A, B,C,D>>
    {
        private readonly A first;
        private readonly B second;
        private readonly C third;
        private readonly D fourth;

        public Tuple(A first, B second, C third, D fourth)
        {
            this.first = first;
            this.second = second;
            this.third = third;
            this.fourth = fourth;
        }

        public A First
        {
            get { return first; }
        }

        public B Second
        {
            get { return second; }
        }

        public C Third
        {
            get { return third; }
        }

        public D Fourth
        {
            get { return fourth; }
        }

        public override int GetHashCode()
        {
            // The same XOR scheme as the pair version, applied across all four components.
            return first.GetHashCode() ^ second.GetHashCode() ^ third.GetHashCode() ^ fourth.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((Tuple<A, B, C, D>)obj);
        }

        public bool Equals(Tuple<A, B,C,D> other)
        {
            // All four components must match for the tuples to be equal.
            return other.first.Equals(first) && other.second.Equals(second) && other.third.Equals(third) && other.fourth.Equals(fourth);
        }
    }
    
}
