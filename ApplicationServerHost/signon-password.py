# What the desktop client does with a password before it sends it to the sign-on (README: "Sign on"):
# PBKDF2 from the salt, then RSA (PKCS#1 v1.5) with the public key of the settings document.
# python3 signon-password.py <password> <settings.xml> <salt.xml>
import base64, hashlib, os, re, sys, urllib.parse
password, settings, salt = sys.argv[1], open(sys.argv[2]).read(), open(sys.argv[3]).read()
field = lambda text, tag: base64.b64decode(re.search('<%s>(.*?)</%s>' % (tag, tag), text).group(1))
n, e = int.from_bytes(field(settings, 'Modulus'), 'big'), int.from_bytes(field(settings, 'Exponent'), 'big')
key = base64.b64encode(hashlib.pbkdf2_hmac('sha1', password.encode(), field(salt, 'Salt'), 1000, 256))
k = (n.bit_length() + 7) // 8
block = b'\0\2' + bytes(b % 255 + 1 for b in os.urandom(k - 3 - len(key))) + b'\0' + key
print(urllib.parse.quote(base64.b64encode(pow(int.from_bytes(block, 'big'), e, n).to_bytes(k, 'big')).decode(), safe=''))
