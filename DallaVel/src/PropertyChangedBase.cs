/*
 * Raises INotifyPropertyChanged notifications for derived view models, either from a name string
 * or from a lambda such as () => ToolList, whose property name is read from the expression tree.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace DallaVel
{
    class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(String propertyName)
        {
            // Copying the delegate to a local means the null check and the call use the same
            // invocation list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        protected virtual void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            var propertyName = GetPropertyName<T>(property);
            NotifyPropertyChanged(propertyName);

        }

        /**
         * Get property name from expression.
         */
        public static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            MemberExpression memberExpression = (MemberExpression)property.Body;

            // A lambda that reads a field rather than a property yields a FieldInfo here, so the
            // as-cast gives null and the ArgumentException follows.
            PropertyInfo propertyInfo = memberExpression.Member as PropertyInfo;

            if (propertyInfo == null)
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }

            return propertyInfo.Name;
        }
    }
}
