/*
 * Signs the player in as soon as the component starts, silently at first, and lets the play button
 * retry with interaction. Both attempts go through NetworkGameHandler.Instance and share one
 * callback built in Start. The outcome reaches listeners through NetworkEvents.
 */
using UnityEngine;
using System;

namespace WelbeVel.Networking
{
    public class LoginHandler : MonoBehaviour
    {
        /// <summary>
        /// Built only in Start, so OnPlayClicked depends on Start having run first. The silent and
        /// interactive attempts share this one callback.
        /// </summary>
        Action<bool> mAuthCallback;
        bool mSigningIn = false;
        bool mAuthOnStart = true;
        
        private void Start()
        {
            // The callback clears mSigningIn and raises LoginSuccess on success, LoginFailed on
            // failure.
            mAuthCallback = (bool success) => {
                Debug.Log ("In Auth callback, success = "+success);
                mSigningIn = false;
                if (success)
                {
                    NetworkEvents.LoginSuccess();
                }
                else
                {
                    Debug.Log("Auth failed!!");
                    NetworkEvents.LoginFailed();
                }
            };
            // The first try is silent; OnPlayClicked repeats the sign-in with silent set to false.
            Authorize (true);   
        }

        public void OnPlayClicked() {
            Authorize(false);
        }

        private void Authorize(bool silent)
        {
            NetworkGameHandler.Instance.Authorize(silent,mAuthCallback);
        }
    }
}
