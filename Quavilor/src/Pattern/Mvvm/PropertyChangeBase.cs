using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Quavilor.Pattern.Mvvm
{
    /// <summary>
    /// 프로퍼티의 값이 변경될 때 뷰모델이 이를 뷰로 알려주는 INotifyPropertyChanged 인터페이스를 구현하는 클래스.
    /// WPF 스타일의 바인딩을 구현할 때 활용한다.
    /// 미리 정의하고 있는 SetProperty 메서드는 INotifyPropertyChanged.PropertyChanged 이벤트를 직접 발생시킨다.
    /// </summary>
    public class PropertyChangeBase : INotifyPropertyChanged
    {
        //////////////////////////////////////////////////////////////////////////////////////////
        //  INotifyPropertyChanged 인터페이스 구현
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 멤버 필드값을 변경할 때 사용하는 메서드. INotifyPropertyChanged를 이용하여 바인딩된 UI에 즉시 적용된다.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="storage">real value</param>
        /// <param name="value">to be changed to</param>
        /// <param name="propertyName">null value of this param indicates that the caller name should be used</param>
        /// <returns></returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            // Object.Equals handles null on both sides, so setting null over null raises no event
            // and returns false.
            if (Object.Equals(storage, value)) return false;

            storage = value;
            // The event is raised after the field is updated, so handlers already read the new
            // value.
            OnPropertyChanged(propertyName);

            return true;
        }

        /// <summary>
        /// 프로퍼티 이름을 외부로 노출시켜주는 방식을 통해 강한 형식을 이용하여 이벤트 핸들러를 호출할 수 있다. 
        /// 이벤트 핸들러 대리자를 직접 전달하는 방식보다 더 간결하게 사용할 수 있다. 
        /// 식 트리(Expression Tree, Expression<T>) 기능을 이용하는 방법.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyExpression"></param>
        /// <example>
        ///   public string LastName
        ///   {
        ///     get { return m_sLastName; }
        ///     set
        ///     {
        ///       // change value and raise it
        ///       m_sLastName = value;
        ///       NotifyPropertyChanged(() => this.LastName);
        ///     }
        ///   }
        ///   private string m_sLastName;
        /// </example>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            string propertyName = ExtractPropertyName(propertyExpression);
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// 프로퍼티의 람다 표현식을 받아서 프로퍼티의 이름을 추출하는 메서드.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyExpression"></param>
        /// <returns></returns>
        protected static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException("propertyExpression");

            // Only a direct member access such as () => this.Name is accepted; a converted or
            // computed body throws.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException("propertyExpression");

            var property = memberExpression.Member as System.Reflection.PropertyInfo;
            if (property == null)
                throw new ArgumentException("propertyExpression");

            var getMethod = property.GetGetMethod(true);
            // Static properties are rejected because the instance PropertyChanged event cannot
            // describe them.
            if (getMethod.IsStatic) throw new ArgumentException("propertyExpression");

            return memberExpression.Member.Name;
        }

        /// <summary>
        /// 프로퍼티 값이 변경되었음을 알리는 PropertyChanged 이벤트를 발생시킨다.
        /// PropertyChanged 이벤트에 등록된 대리자가 없으면 발생시키지 않는다.
        /// 클래스 구현부의 프로퍼티에 대한 변경 이벤트를 발생시키기 위해 호출한다.
        /// CallerMemberName Attribute에 의해 파라미터 생략 가능.
        /// </summary>
        /// <param name="propertyName">CallerMemberName Attribute에 따라 생략 가능.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {            
            // The handler is copied to a local first so an unsubscribe on another thread cannot
            // null it between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
