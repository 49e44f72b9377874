// Stand-in for DotNetSeleniumExtras.WaitHelpers, which no registry here serves: only the two wait
// conditions that the program calls, each returning the element once it is ready, else null so
// that WebDriverWait polls again.
using System;
using OpenQA.Selenium;

namespace SeleniumExtras.WaitHelpers
{
    public static class ExpectedConditions
    {
        public static Func<IWebDriver, IWebElement> ElementIsVisible(By locator)
        {
            return driver => Ready(driver, locator, false);
        }

        public static Func<IWebDriver, IWebElement> ElementToBeClickable(By locator)
        {
            return driver => Ready(driver, locator, true);
        }

        private static IWebElement Ready(IWebDriver driver, By locator, bool enabled)
        {
            try
            {
                var element = driver.FindElement(locator);
                return element.Displayed && (!enabled || element.Enabled) ? element : null;
            }
            catch (StaleElementReferenceException)
            {
                return null;
            }
        }
    }
}
