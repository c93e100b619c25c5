// Stands in for Unity's Unity.Collections package and its job system (Unity.Jobs); not Unity's code.
// Jobs run at once, on the calling thread, when scheduled, and NativeArray wraps a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        /// <summary>
        /// Only Temp and TempJob are declared; Unity's Allocator also has Persistent and others.
        /// </summary>
        Temp,
        TempJob
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] array;

        public NativeArray(int length, Allocator allocator)
        {
            array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            this.array = (T[])array.Clone();
        }

        public int Length => array.Length;

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }

        public void Dispose()
        {
            // Later use of a disposed array throws NullReferenceException here, where Unity's
            // safety checks throw ObjectDisposedException.
            array = null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WriteOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    using Memory = System.Runtime.CompilerServices.Unsafe;

    [AttributeUsage(AttributeTargets.Field)]
    public class NativeDisableUnsafePtrRestrictionAttribute : Attribute
    {
    }

    static public unsafe class UnsafeUtility
    {
        static public void* AddressOf<T>(ref T output) where T : struct => Memory.AsPointer(ref output);
        static public T ReadArrayElement<T>(void* source, int index) => Memory.Add(ref Memory.AsRef<T>(source), index);
        static public void WriteArrayElement<T>(void* destination, int index, T value) => Memory.Add(ref Memory.AsRef<T>(destination), index) = value;
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// <summary>
    /// Every job has run by the time it is scheduled, so a handle has nothing left to wait for.
    /// </summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }

    static public class IJobExtensions
    {
        static public JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }

    static public class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount and dependsOn are ignored and indices run in order from 0, while
        /// Unity splits them into batches that may run in parallel and in any order.
        /// </summary>
        static public JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int index = 0; index < arrayLength; index++)
                jobData.Execute(index);
            return default;
        }
    }
}
