/*
 * Keeps a generic pool as two synchronized hash tables keyed by the object itself, one for
 * borrowed objects and one for idle ones, each mapping to the tick count of its last move.
 * Subclasses supply Create, Validate and Expire. Borrowing moves a valid idle object, or a newly
 * created one, into the borrowed table, and returning moves it back with a fresh timestamp. A
 * timer started in the constructor expires idle objects. Borrowing, returning and the timer
 * handler all lock on the pool instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Timers;

namespace objectPool
{
    /// <summary>
    /// 抽象-对象池
    /// 键值对-储存对象和时间戳
    /// </summary>
    abstract class objectPool<T>
    {
        /// <summary>
        /// The tables are static, so every pool with the same T shares them, while pools of
        /// different T each get their own.
        /// </summary>
        static Hashtable objLocked = Hashtable.Synchronized(new Hashtable());
        static Hashtable objUnLocked = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// This value is in milliseconds and serves both as the timer period and as the idle limit;
        /// converted to ticks, it is 60000 × 10000 = 600,000,000 ticks, which is 60 seconds.
        /// </summary>
        static long CLEANINTERVAL = 60000;
        /// <summary>
        /// 抽象方法-供继承类创建对象
        /// </summary>
        protected abstract T Create();
        /// <summary>
        /// 抽象方法-验证对象可用性
        /// </summary>
        protected abstract bool Validate(T t);
        /// <summary>
        /// 抽象方法-使对象失效
        /// </summary>
        protected abstract void Expire(T t);
        private long longLastCheckOut = 0;
        /// <summary>
        /// 对象池构造(清理空闲对象)
        /// </summary>
        internal objectPool()
        {

            longLastCheckOut = DateTime.Now.Ticks;

            //定时任务
            System.Timers.Timer t = new System.Timers.Timer();
            //清理空闲对象 每60秒执行一次
            t.Interval = CLEANINTERVAL;
            t.Enabled = true;
            // Each pass removes and expires objects idle longer than CLEANINTERVAL milliseconds;
            // borrowed objects are never touched.
            t.Elapsed += delegate (object sender, System.Timers.ElapsedEventArgs e)
            {
                lock (this)
                {
                    long curr_ticks = 0;
                    try
                    {
                        curr_ticks = DateTime.Now.Ticks;
                        foreach (object key in new ArrayList(objUnLocked.Keys))
                        {
                            T t1 = (T)key;
                            // An object returned at tick 0 and checked at tick 700,000,000 has
                            // been idle 70 s and is expired; one idle 50 s stays until a later
                            // pass.
                            if (curr_ticks - (long)objUnLocked[t1] > CLEANINTERVAL * TimeSpan.TicksPerMillisecond)
                            {
                                //重连失效
                                objUnLocked.Remove(t1);
                                this.Expire(t1);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }
                }
            };
        }
        /// <summary>
        /// 获取对象
        /// </summary>
        /// <returns>对象实例</returns>
        internal T GetObjectFromPool()
        {
            long curr_ticks = DateTime.Now.Ticks;
            longLastCheckOut = curr_ticks;
            T t1;
            lock (this)
            {
                // Any exception during the scan is swallowed, and control falls through to
                // creating a new object; an exception from Create propagates, and nothing is added
                // to the borrowed table.
                try
                {
                    ///从空闲对象中选择一个可用对象
                    foreach (object key in new ArrayList(objUnLocked.Keys))
                    {
                        t1 = (T)key;
                        // Invalid idle objects found before a valid one are removed and expired in
                        // the same scan, so a single borrow can shrink the idle set.
                        if (Validate(t1))
                        {
                            objUnLocked.Remove(t1);
                            //放入繁忙对象
                            objLocked.Add(t1, curr_ticks);
                            // The scan runs over a copy of the keys, so removing entries from the
                            // table never breaks it.
                            return t1;
                        }
                        else
                        {
                            //不可用 重建
                            objUnLocked.Remove(t1);
                            this.Expire(t1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    //do nothing
                }

                //没有可用对象 创建对象
                t1 = Create();
                //放入繁忙对象
                objLocked.Add(t1, curr_ticks);
            }
            return t1;
        }
        /// <summary>
        /// 放回对象
        /// </summary>
        internal void ReturnObjectToPool(T t)
        {
            if (!object.Equals(null, t))
            {
                lock (this)
                {
                    //放进空闲对象
                    objLocked.Remove(t);
                    // Hashtable.Add throws if the object is already idle, so each borrowed object
                    // must be returned exactly once.
                    objUnLocked.Add(t, DateTime.Now.Ticks);
                }
            }
        }
    }
}
